/*
 * Extension methods for WCF communication objects that keep exceptions from Close and Open from
 * reaching the caller: a failed Close falls back to Abort, and a failed Open is reported as false
 * after the object is torn down through SafeClose.
 */
using System;
using System.ServiceModel;

namespace Calmedor.Common
{
    public static class ICommunicationObjectExtensions
    {
        public static void SafeClose(this ICommunicationObject o)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }

            try
            {
                o.Close();
            }
            catch (Exception)
            {
                o.Abort();
            }
        }

        public static bool TryOpen(this ICommunicationObject o)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }

            try
            {
                o.Open();

                return true;
            }
            catch (Exception)
            {
                o.SafeClose();

                return false;
            }
        }
    }
}
