/*
 * Re-checks the licence on a System.Threading.Timer, first after 8 hours and then every 8 hours,
 * and stores the result in LicenseState.IsValid. Start does nothing while a timer is running; Stop
 * disposes the timer and clears the flag, so a later Start creates a new one.
 */
using System;
using System.Threading;
using XLRaterContracts.Licensing;

namespace XLRater.Common
{
    public static class LicenseWatchdog
    {
        private static Timer _timer;
        private static bool _running;

        public static void Start()
        {
            if (_running)
                return;

            _running = true;

            _timer = new Timer(
                _ => Revalidate(),
                null,
                TimeSpan.FromHours(8),   // first check
                TimeSpan.FromHours(8));  // every 8 hours
        }

        public static void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            _running = false;
        }

        private static void Revalidate()
        {
            try
            {
                LicenseState.IsValid =
                    LicenseValidator.Validate();
            }
            catch
            {
                // Any exception during validation counts as an invalid licence.
                LicenseState.IsValid = false;
            }
        }
    }
}
