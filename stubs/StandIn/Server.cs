// Stand-in for the program's web site and the tools' original download sources, on 127.0.0.1 only: a
// path ending in version.txt answers the newest version it was given (or the text of the file it was
// given, read anew on each request); every other path answers this program itself as the installer.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace StandIn {
  public static class Server {
    public static HttpListener Start(int port,string version) {
      var listener=new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:"+port+"/"); listener.Start();
      new Thread(delegate() {
        while(listener.IsListening) {
          HttpListenerContext c; try { c=listener.GetContext(); } catch { return; }
          Console.WriteLine(DateTime.Now.ToString("HH:mm:ss")+" "+c.Request.Url.PathAndQuery);
          byte[] body=c.Request.Url.AbsolutePath.EndsWith("version.txt")?Encoding.UTF8.GetBytes(File.Exists(version)?File.ReadAllText(version).Trim():version):File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
          c.Response.OutputStream.Write(body,0,body.Length); c.Response.Close();
        }
      }){IsBackground=true}.Start();
      return listener;
    }
  }
}
