// Stand-in for the Chilkat .NET library (not served by any package registry here): only the members
// that DDCDropBox calls. Global.UnlockBundle is Chilkat's licence check; no key exists here, so this
// stand-in always refuses it. Nothing else in the stand-in checks a licence.
namespace Chilkat
{
    public class Global
    {
        public string LastErrorText { get; private set; }

        public bool UnlockBundle(string unlockCode)
        {
            LastErrorText = "UnlockBundle: no licence is available for this stand-in; the unlock is refused.";
            return false;
        }
    }
}
