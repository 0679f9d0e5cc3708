/*
 * Subscribes to the static Log.NewLine event, writes one formatted and one plain line, and checks
 * that both arrive in order. The handler is removed in finally so that it does not outlive the
 * test on the shared static event.
 */
using System.Collections.Generic;
using HIDWiimote.UserModeLib;
using Xunit;

namespace HIDWiimote.UserModeLib.Tests
{
    public class LogTests
    {
        [Fact]
        public void WriteReachesNewLineSubscribers()
        {
            var Lines = new List<string>();
            System.EventHandler<string> Handler = (sender, line) => Lines.Add(line);
            Log.NewLine += Handler;
            try
            {
                Log.Write("Wii Remote {0} battery {1}", 2, 100);
                // The text overload does not format, so braces stay as they are.
                Log.Write("no {0} format");
            }
            finally
            {
                Log.NewLine -= Handler;
            }
            Assert.Equal(new[] { "Wii Remote 2 battery 100", "no {0} format" }, Lines);
        }
    }
}
