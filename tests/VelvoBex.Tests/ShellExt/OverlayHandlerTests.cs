/*
 * Checks that the overlay handler can be built and queried while XDG_DATA_HOME points to a new
 * empty folder, answering false for the temp directory.
 */
using System;
using System.IO;
using SharpShell.Interop;
using VelvoBex.ShellExt;
using Xunit;

namespace VelvoBex.Tests.ShellExt
{
    public class OverlayHandlerTests
    {
        [Fact]
        public void HandlerStartsBeforeTheProgramMadeItsSettingFolder()
        {
            var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir.Create());
            try
            {
                var handler = new EncryptedFileStateOverlayHandler();
                Assert.False(handler.IsMemberOf(Path.GetTempPath(), FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY));
            }
            finally
            {
                // Restored in finally, so later tests see the previous value even if the handler
                // throws.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            }
        }
    }
}
