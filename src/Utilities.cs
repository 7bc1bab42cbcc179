using System;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using RdmProgrammer.ISP;

namespace Impostor
{
    //The Utilities class is a storage for public methods used to manipulate strings, arrays and objects
    class Utilities
    {
        #region ArrayHandling

        /// <summary>
        /// Takes a sub array from another array
        /// </summary>
        /// <param name="originalArray">The array to be sampled</param>
        /// <param name="startIndex">The index to start sampling from</param>
        /// <param name="length">The length of the new array</param>
        /// <returns>The new sub array</returns>
        public static byte[] SubArray(byte[] originalArray, int startIndex, int length)
        {
            // The caller must keep startIndex + length within originalArray; otherwise the copy
            // throws IndexOutOfRangeException part way through. A length of zero returns an empty
            // array, and a negative length throws on allocation.
            byte[] subArray = new byte[length];
            for (int i = 0; i < length; i++) //For each element in the array
            {
                subArray[i] = originalArray[startIndex++]; //Copy the element to the new array
            }
            return subArray;
        }

        /// <summary>
        /// Flips the array, so that the first element becomes the last, the second becomes the second to last etc.
        /// </summary>
        /// <param name="array">The array to be flipped</param>
        /// <returns>The flipped array</returns>
        public static byte[] ReverseArray(byte[] array)
        {
            byte[] reversedArray = new byte[array.Length];
            // The read index starts at the last element and moves down by one for each slot
            // written, so {1,2,3} becomes {3,2,1}; an empty array gives an empty result.
            int reverseIndex = (array.Length - 1);
            for (int i = 0; i < reversedArray.Length; i++) //For each element in the array
            {
                reversedArray[i] = array[reverseIndex--]; //copy the element to the reversed array
            }
            return reversedArray;
        }

        /// <summary>
        /// Translates a byte array to a string separate by a specific character
        /// </summary>
        /// <param name="array">The array to be translated</param>
        /// <param name="separator">The char separator</param>
        /// <returns>The separated array as a string</returns>
        public static string ArrayToSeparatedString(byte[] array, char separator)
        {
            string arrayString = "";
            foreach (byte element in array) //For each element in the array
            {
                // The test is on the text built so far, not on the element index; since every byte
                // adds at least one digit, the text is empty only before the first element.
                if (arrayString == "")
                {
                    arrayString += element.ToString(); //If this is the first element, don't add the separator
                }
                else
                {
                    // The separator is a char, and char plus string concatenates here, so bytes 1,
                    // 20, 255 with ',' give "1,20,255". An empty array gives "".
                    arrayString += separator + element.ToString(); //If this is not the first element, add the separator
                }
            }

            return arrayString;
        }

        /// <summary>
        /// Translates a byte array to an ascii string
        /// </summary>
        /// <param name="array">The array to be translated</param>
        /// <returns>The array as an ascii string</returns>
        public static string ArrayToString(byte[] array)
        {
            string arrayString = "";
            foreach (byte element in array) //For each element in the array
            {
                // Reading stops at the first zero byte, so bytes after it are never shown even if
                // they are non-zero; an array with no zero is read to its end.
                if (element == 0)
                {
                    break; //If element is a null character, exit loop
                }
                // Each byte is cast straight to a char, so values 128 to 255 become the matching
                // Latin-1 characters rather than being decoded as ASCII or UTF-8.
                arrayString += (char)element; //Add the current character to the string
            }

            return arrayString;
        }

        #region ArrayConstruction
        /// <summary>
        /// Takes a new byte and adds it to the beginning of the array
        /// </summary>
        /// <param name="newFirstElement">The byte to be added as the new first element of the array</param>
        /// <param name="array">The array to add upon</param>
        /// <returns>An array containing the optional new element added to the beginning of the original array</returns>
        internal static byte[] Add(byte newFirstElement, byte[] array)
        {
            // The result is always one byte longer than the input, and the input itself is left
            // unchanged, so callers must use the returned array.
            byte[] newArray = new byte[array.Length + 1]; //Create a new array with one more place for the byte
            newArray[0] = newFirstElement; //The first element of the array is the new byte
            for (int i = 1; i < newArray.Length; i++) //For the remaining elements in the new array
            {
                newArray[i] = array[i - 1]; //Copy the content of the original array
            }
            return newArray; //Return the new array
        }

        /// <summary>
        /// Takes a new byte and adds it to the end of the array
        /// </summary>
        /// <param name="array">The array to add upon</param>
        /// <param name="newLastElement">The byte to be added as the new last element of the array</param>
        /// <returns>An array containing the optional new element added to the end of the original array</returns>
        internal static byte[] Add(byte[] array, byte newLastElement)
        {
            byte[] newArray = new byte[array.Length + 1]; //Create a new array with one more place for the byte
            int i;
            for (i = 0; i < array.Length; i++) //For the elements in the new array, except the last one
            {
                newArray[i] = array[i]; //Copy the content of the original array
            }
            // After the loop, i equals array.Length, which is the single extra slot at the end of
            // the new array.
            newArray[i] = newLastElement; //The last element of the array is the new byte

            return newArray; //Return the new array
        }

        /// <summary>
        /// Takes two arrays and return one array that contains them both as sequential blocks
        /// </summary>
        /// <param name="firstArray">The first array to add</param>
        /// <param name="secondArray">The second array to add</param>
        /// <returns>One array containing the content of the first and second array</returns>
        internal static byte[] AddAll(byte[] firstArray, byte[] secondArray)
        {
            // Neither input is modified; an empty input simply contributes no bytes, so {1,2} and
            // {} give {1,2}.
            byte[] returnArray = new byte[firstArray.Length + secondArray.Length]; //Create a new array
            //Copy the first array to the new array
            System.Array.Copy(firstArray, returnArray, firstArray.Length);
            //Copy the second array to the new array
            System.Array.Copy(secondArray, 0, returnArray, firstArray.Length, secondArray.Length);

            return returnArray; //Return the cobined array
        }
        /// <summary>
        /// Takes two arrays and return one array that contains them both as sequential blocks
        /// </summary>
        /// <param name="firstArray">The first array to add</param>
        /// <param name="secondArray">The second array to add</param>
        /// <param name="length">The length of the new array</param>
        /// <returns>One array containing the content of the first and second array</returns>
        internal static byte[] MergeArrays(byte[] firstArray, byte[] secondArray, ref int length)
        {
            byte[] returnArray = new byte[firstArray.Length + secondArray.Length]; //Create a new array
            //Copy the first array to the new array
            System.Array.Copy(firstArray, returnArray, firstArray.Length);
            //Copy the second array to the new array
            System.Array.Copy(secondArray, 0, returnArray, firstArray.Length, secondArray.Length);

            // The ref parameter always receives the combined length, for example 2 + 3 = 5, which
            // matches the returned array's own Length.
            length = returnArray.Length;

            return returnArray; //Return the cobined array
        }

        #endregion ArrayConstruction
        #endregion ArrayHandling

        #region ProceduralMethods

        /// <summary>
        /// Returns the current unix time
        /// </summary>
        /// <returns>The current time since 1 Januari 1970 in seconds as Unix time</returns>
        public static long GetCurrentUnixTime()
        {
            // DateTime.UtcNow has Kind Utc while the 1970 epoch has Kind Unspecified; subtraction
            // ignores Kind, so both are read as UTC ticks and the difference is true seconds since
            // the epoch.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
            double time = t.TotalSeconds;
            // The cast truncates toward zero, so 1.9 seconds past a whole second gives 1, never
            // rounding up.
            return (long)time;
        }

        #endregion ProceduralMethods
    }
}
