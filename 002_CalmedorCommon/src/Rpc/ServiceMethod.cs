/*
 * Runs a service call and rethrows anything it raises as a ServiceFaultException. The third flag
 * is false only for timeouts and communication failures, and true for faults returned by the
 * service and for other errors.
 */
using System;
using System.ServiceModel;
using Calmedor.Common.Logging;

namespace Calmedor.Common.Rpc
{
    public abstract class ServiceMethod
    {
        public static void Run(Action request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            try
            {
                request();
            }
            catch (FaultException<ExceptionDetail> exception)
            {
                // The typed fault's Detail is not an exception, so its text is wrapped in a plain
                // Exception to keep it as the inner exception.
                throw new ServiceFaultException(exception.Message, new Exception(exception.Detail.ToString()), true);
            }
            catch (FaultException exception)
            {
                throw new ServiceFaultException(exception.Message, null, true);
            }
            catch (Exception exception)
            {
                // FaultException derives from CommunicationException, so the fault catches must
                // stay above this one; otherwise service faults would get false.
                if (exception is TimeoutException)
                    throw new ServiceFaultException(exception.Message, exception, false);

                if (exception is CommunicationException)
                    throw new ServiceFaultException(exception.Message, exception, false);

                throw new ServiceFaultException(exception.Message, exception, true);
            }
        }
    }
}
