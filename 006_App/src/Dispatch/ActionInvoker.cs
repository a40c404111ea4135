/*
 * Runs a delegate passed as object and turns every exception it throws into a DispatchException,
 * keeping the fault detail text when there is some.
 */
using System;
using System.ServiceModel;
using Faults;

namespace Dispatch;

internal abstract class ActionInvoker
{
    public static void Invoke2(object action)
    {
        if (action == null)
        {
            throw new ArgumentNullException("action");
        }
        try
        {
            ((Action)action)();
        }
        catch (FaultException<ExceptionDetail> ex)
        {
            // The service-side detail text is kept as the message of the inner exception.
            throw new DispatchException(ex.Message, new Exception(ex.Detail.ToString()));
        }
        catch (FaultException ex2)
        {
            throw new DispatchException(ex2.Message);
        }
        catch (Exception ex3)
        {
            // Communication and timeout errors are flagged unexpected: false, and all others use
            // the constructor's default.
            switch (ex3)
            {
                case CommunicationException _:
                case TimeoutException _:
                    throw new DispatchException(ex3.Message, ex3, unexpected: false);
            }
            throw new DispatchException(ex3.Message, ex3);
        }
    }
}
