namespace PowerShellRunner
{
    using System;
    using System.Text;

    /// <summary>
    /// Turns values kept obscured in settings.ini back into plain text.
    /// </summary>
    internal static class ValueProtector
    {
        /// <summary>
        /// Deobfuscates a value stored as the Base64 of its UTF-8 bytes.
        /// </summary>
        /// <param name="value">The stored value.</param>
        /// <returns>The plain text; throws FormatException when the value is not Base64.</returns>
        internal static string DeobfuscateValue(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
