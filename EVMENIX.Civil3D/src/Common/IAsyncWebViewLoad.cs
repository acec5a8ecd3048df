using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// An interface that allows another class to access the WebViewLoaded event and
    /// await its value.
    /// </summary>
    public interface IAsyncWebViewLoad
    {
        /// <summary>
        /// Completes when the WebView has finished loading.
        /// </summary>
        Task WaitForWebViewLoadAsync();
    }
}
