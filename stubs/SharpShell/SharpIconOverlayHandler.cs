// Stand-in for SharpShell's icon-overlay handler base class, which no registry here serves, for
// the Explorer plug-in. Explorer (the host) asks an overlay handler whether a path is a member,
// for the overlay's icon and for its priority; those three calls are the public entry here, and
// each hands on to the member that the handler overrides. No COM registration is done.
using System;
using System.Drawing;
using SharpShell.Interop;

namespace SharpShell.SharpIconOverlayHandler
{
    public abstract class SharpIconOverlayHandler
    {
        protected abstract int GetPriority();

        protected abstract bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes);

        protected abstract Icon GetOverlayIcon();

        public bool IsMemberOf(string path, FILE_ATTRIBUTE attributes)
        {
            return CanShowOverlay(path, attributes);
        }

        public Icon GetOverlayInfo()
        {
            return GetOverlayIcon();
        }

        public void GetPriority(out int priority)
        {
            priority = GetPriority();
        }
    }
}

namespace SharpShell.Interop
{
    [Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        FILE_ATTRIBUTE_NORMAL = 0x80
    }
}
