/*
 * Close and open helpers for WCF communication objects that turn failures into cleanup instead of
 * exceptions. A failed TryOpen cleans up through SafeClose, which falls back to Abort.
 */
namespace Calmedor.Common
{
    using System;
    using System.ServiceModel;

    public static class CommunicationObjectExtensions
    {
        public static void SafeClose(this ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
            {
                throw new ArgumentNullException(@"Common.Logging");
            }
            try
            {
                communicationObject.Close();
            }
            catch (Exception)
            {
                // Any exception from Close, such as one from a faulted object, leads straight to
                // Abort.
                communicationObject.Abort();
            }
        }

        public static bool TryOpen(this ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
            {
                throw new ArgumentNullException(@"Common.Logging");
            }
            bool result;
            try
            {
                communicationObject.Open();
                result = true;
            }
            catch (Exception)
            {
                communicationObject.SafeClose();
                // The caller gets false, and the object has already been closed or aborted.
                result = false;
            }
            return result;
        }
    }
}
