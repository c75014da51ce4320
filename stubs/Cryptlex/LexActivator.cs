// Stand-in for Cryptlex LexActivator (the licensing client that asks the licence server). The
// server is not here, so every call that would set, activate, confirm or read a licence or a trial
// returns LA_FAIL and changes nothing it is handed; no key, file or setting makes it succeed.
// The codes are those the program tests against (LicenseActivation.xaml.cs: 0 is success, the
// others match its License_Error_NN texts).
using System.Text;

namespace Cryptlex
{
    public static class LexActivator
    {
        public const int LA_OK = 0;
        public const int LA_FAIL = 1;
        public const int LA_EXPIRED = 20;
        public const int LA_SUSPENDED = 21;
        public const int LA_GRACE_PERIOD_OVER = 22;
        public const int LA_TRIAL_EXPIRED = 25;

        public static int SetProductFile(string filePath) => LA_FAIL;

        public static int SetLicenseKey(string licenseKey) => LA_FAIL;

        public static int ActivateLicense() => LA_FAIL;

        public static int IsLicenseGenuine() => LA_FAIL;

        public static int GetLicenseKey(StringBuilder licenseKey, int length) => LA_FAIL;

        public static int DeactivateLicense() => LA_FAIL;

        public static int ActivateTrial() => LA_FAIL;

        public static int IsTrialGenuine() => LA_FAIL;

        public static int GetTrialExpiryDate(ref uint trialExpiryDate) => LA_FAIL;
    }
}
