// Stand-in for the browser engine behind Mono's WebBrowser control: a page of text whose scripts Jint runs.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Services;
using System.Text;
using System.Text.RegularExpressions;
using Mono.WebBrowser;

namespace Mono.WebKit
{
    [Engine]
    public class WebBrowser : ContextBoundObject
    {
    }

    public class EngineAttribute : ProxyAttribute
    {
        public override MarshalByRefObject CreateInstance(Type serverType)
        {
            return (MarshalByRefObject)new Engine().GetTransparentProxy();
        }
    }

    public class Engine : RealProxy, IRemotingTypeInfo
    {
        private const string UserAgent = "Mozilla/5.0 (X11; Linux) Mono.WebKit stand-in";
        private StringBuilder page = new StringBuilder();
        private Jint.Engine script = new Jint.Engine();
        private LoadFinishedEventHandler loadFinished;

        public Engine() : base(typeof(IWebBrowser))
        {
            script.SetValue("write", new Action<string>(text => page.Append(text)));
            script.Execute("var document = { write: write }, navigator = { userAgent: '" + UserAgent + "' };");
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.Namespace.StartsWith("Mono.WebBrowser");
        }

        public override IMessage Invoke(IMessage msg)
        {
            if (msg is IConstructionCallMessage construction)
            {
                return EnterpriseServicesHelper.CreateConstructionReturnMessage(construction, (MarshalByRefObject)GetTransparentProxy());
            }
            var call = (IMethodCallMessage)msg;
            return new ReturnMessage(Answer(call), null, 0, null, call);
        }

        private object Answer(IMethodCallMessage call)
        {
            switch (call.MethodName)
            {
                case "Load":
                    return true;
                case "add_LoadFinished":
                    loadFinished += (LoadFinishedEventHandler)call.Args[0];
                    return null;
                case "Go":
                    // Fetches nothing: LoadFinished fires at once with the requested address,
                    // unlike a real engine, which raises it after loading the page.
                    loadFinished?.Invoke(GetTransparentProxy(), new LoadFinishedEventArgs(call.Args[0].ToString()));
                    return null;
                case "Write":
                    Write((string)call.Args[0]);
                    return null;
                case "InvokeScript":
                    return script.Execute((string)call.Args[0]).GetCompletionValue().ToString();
                case "get_OuterHTML":
                    return page.ToString();
                case "get_Navigation":
                case "get_Document":
                case "get_DocumentElement":
                    return GetTransparentProxy();
            }
            return null;
        }

        private void Write(string html)
        {
            page.Append(html);
            // Runs only inline script bodies found by the regex and ignores src attributes, which
            // a browser would fetch.
            foreach (Match match in Regex.Matches(html, "<script[^>]*>(.*?)</script>", RegexOptions.Singleline))
            {
                script.Execute(match.Groups[1].Value);
            }
        }
    }
}
