// Stand-in for the Silverlight plug-in's System.Net.Browser.WebRequestCreator, which .NET lacks.
// ClientHttp hands on to .NET's own HttpWebRequest.
namespace System.Net.Browser
{
    public static class WebRequestCreator
    {
        private static readonly IWebRequestCreate clientHttp = new ClientHttpCreator();

        public static IWebRequestCreate ClientHttp
        {
            get { return clientHttp; }
        }

        private class ClientHttpCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create(uri);
            }
        }
    }
}
