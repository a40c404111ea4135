/*
 * Passes the stored URL to jD4ShWIIxe, blocks on its task for a string, then hands that string
 * with the stored resource and CNG key to REuSs34LAG and returns its list. Failures while getting
 * the string are rewrapped with resource text, while failures in REuSs34LAG propagate unchanged.
 */
using System;
using CwCnhLGiyaejIB9RJLU;
using qMOLtb4gJgYReCqtcm0;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using PbIYZ9GG3bewlfwVeM5;
using System.Security.Cryptography;

namespace KeyStore
{
  internal class KeyRecordFetcher : PbIYZ9GG3bewlfwVeM5.KCNcvrGKnAIaGGUPMjB
  {
    public KeyRecordFetcher(string url, string resource, CngKey key)
    {
      // Only url is null-checked; resource and key are stored as given, so either may be null.
      this.url = url ?? throw new System.ArgumentNullException("url");
      this.resource = resource;
      this.key = key;
    }

    public System.Collections.Generic.List<CwCnhLGiyaejIB9RJLU.s9iHswGdIXw0uAorJQk> FetchKeyRecords()
    {
      string str;
      try
      {
        // Reading Result blocks the calling thread, and a faulted task throws an
        // AggregateException, which the catch below wraps.
        str = qMOLtb4gJgYReCqtcm0.SZkgqN42KhElRshsxnF.jD4ShWIIxe(this.url).Result;
      }
      catch (System.Exception ex)
      {
        throw new System.Exception(ResourceLoader.Resources.GetString(24156), ex);
      }
      return qMOLtb4gJgYReCqtcm0.SZkgqN42KhElRshsxnF.REuSs34LAG(str, this.resource, this.key);
    }

    private readonly string url;
    private readonly string resource;
    private readonly CngKey key;
  }
}
