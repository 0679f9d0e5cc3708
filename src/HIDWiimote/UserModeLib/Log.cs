using System;


namespace HIDWiimote.UserModeLib
{
    public static class Log
    {
        /// <summary>
        /// Occourrs when a new line of text shall be written to the log
        /// </summary>
        public static event EventHandler<string> NewLine;

        /// <summary>
        /// Outputs a string to the Log
        /// </summary>
        /// <param name="Format">The format string for the value</param>
        /// <param name="Args">The arguments to be included in the formatted string</param>
        public static void Write(string Format, params object[] Args)
        {
            // Formatting runs even when nobody listens, and a format string naming more
            // placeholders than Args holds throws FormatException.
            string Text = string.Format(Format, Args);
            // Handlers always get a null sender because the class is static.
            if (NewLine != null)
                NewLine(null, Text);
        }

        /// <summary>
        /// Outputs a string to the Log
        /// </summary>
        /// <param name="Text">The string to output</param>
        public static void Write(string Text)
        {
            if (NewLine != null)
                NewLine(null, Text);
        }
    }
}
