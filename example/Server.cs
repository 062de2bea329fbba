// Stands in for the web server, which this machine lacks (Debian's xsp4 does not start): it makes the ASP.NET
// application domain for this folder and serves each request given on its command line, answering on the console.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace zendaVel.Xml.Example
{
  public class Server : MarshalByRefObject
  {
    public void Serve(string pRequest)
    {
      // Splits at the first '?' only, so the query string may hold further question marks.
      string[] vParts = pRequest.Split(new char[] { '?' }, 2);
      HttpRuntime.ProcessRequest(new SimpleWorkerRequest(vParts[0], vParts.Length > 1 ? vParts[1] : "", Console.Out));
    }
    public static void Main(string[] pArgs)
    {
      // Trimming the trailing slash makes GetDirectoryName return the folder above the binaries,
      // which is the site folder.
      string vSite = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
      // The returned object lives in the new application domain, which is why Server derives from
      // MarshalByRefObject.
      Server vServer = (Server)ApplicationHost.CreateApplicationHost(typeof(Server), "/", vSite);
      foreach (string vRequest in pArgs)
      {
        vServer.Serve(vRequest);
        // A blank line separates one answer from the next.
        Console.WriteLine();
      }
    }
  }
}
