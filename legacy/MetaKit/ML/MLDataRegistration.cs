/*
 * Passes a fixed name and key string to a METALIBLib registration object through its
 * IMLRegistration interface.
 */
using METALIBLib;

namespace MetaKit.ML
{
    public class MLDataRegistration
    {
        public static void Register()
        {
            IMLRegistration aRegistration = new MLRegistrationClass();
            aRegistration.SetRegistrationInfo("Sample Software", "REGISTRATION_KEY");
        }
    }
}
