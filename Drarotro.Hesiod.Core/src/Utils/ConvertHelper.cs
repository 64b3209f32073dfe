using System.Text;

namespace Drarotro.Hesiod.Core.Utils
{
    public static class ConvertHelper
    {
        /// <summary>
        /// UTF-8 text of the bytes; the zero bytes of an unfilled buffer's tail are dropped.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
        }

        public static byte[] StringToByteArray(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }
    }
}
