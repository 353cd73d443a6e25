using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace NetAPIClientForServiceStack
{
    /// <summary>
    /// This class provides a way to execute commands through the NetAPI web service and retrieve responses.  It is nearly analogous to the ApiPsClient.cs file,
    /// but is intended to be used for the creation of web service based administration tools.
    /// 
    /// The user should create an instance of the object, then register the certificate validator:
    /// 
    /// var client = new NetAPIWebServiceClient(new Uri(netAPIURLString, UriKind.Absolute));
    /// NetAPIWebServiceClient.RegisterValidator();
    /// await client.GetCmdResponse("log level get").ConfigureAwait(true);
    /// 
    /// The NetAPI web service is described as a "self-hosted" web service here: 
    /// https://stackoverflow.com/questions/14361423/how-to-run-servicestack-in-a-separated-thread-for-a-console-application?rq=1
    /// 
    /// </summary>


    public class NetAPIWebServiceClient
    {
        private readonly string uriString = string.Empty;
        public NetAPIWebServiceClient(Uri uri)
        {
            uriString = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
        }

        // Properties for the credential, set by the host application
        public string UserName { get; set; }
        public string Password { get; set; }


        public class NetAPIImagePreview
        {
            public NetAPIImagePreview(string sourceName, int previewWidth, int previewHeight, bool continuous = false)
            {
                SourceName = sourceName;
                PreviewWidth = previewWidth;
                PreviewHeight = previewHeight;
                Continuous = continuous;
            }

            public string SourceName { get; set; }
            public int PreviewWidth { get; set; }
            public int PreviewHeight { get; set; }
            public bool Continuous { get; set; }
        }

        public static void RegisterValidator()
        {
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
        }

        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // The chain must be trusted. The service's certificate names the service, not the host,
            // so for that certificate alone a name mismatch is accepted.
            return policyErrors == SslPolicyErrors.None
                || (policyErrors == SslPolicyErrors.RemoteCertificateNameMismatch && cert.Subject.ToUpperInvariant().Contains("CN=NETAPICA_SSL"));
        }

        /// <summary>
        /// This method takes an input string (NetAPI command) and prepares it as an HTTP request.
        /// </summary>
        /// <param name="netAPICommand"></param>
        /// <returns>
        /// A string containing the NetAPI response value.  Note that "{ "Result" :" is being removed using LINQ.
        /// </returns>
        public async Task<string> GetCmdResponse(string netAPICommand)
        {

            try
            {
                using (var timeoutSource = new CancellationTokenSource(60 * 1000))
                {
                    /// Encoding the URL commmand to prepare for going in the URL.  Note that the syntax is NetApiInstructions, version 1.3, parts 7h/i
                    var encodedCommand = HttpUtility.UrlEncode(netAPICommand, Encoding.UTF8);
                    encodedCommand = encodedCommand.Replace("%2f", "%252F");
                    encodedCommand = encodedCommand.Replace("+", "%20");
                    string requestUri = uriString + @"/NetAPICmd?command=" + encodedCommand ;
                    var response = await this.SendAsync("GET", requestUri, timeoutSource.Token).ConfigureAwait(false);
                    // Cleaning the string coming back.  The NetAPI web service gives us a response that comes back like
                    // { "Result" : "some value here" }
                    // Use LINQ here...
                    var responseAsDictionary = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(response);
                    if (responseAsDictionary.Count > 0)
                    {
                        return responseAsDictionary.First().Value;
                    }

                    return response;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        public async Task<Tuple<string, byte[]>> GetImageCmdResponse(NetAPIImagePreview netAPIPreviewAttributes)
        {

            try
            {
                using (var timeoutSource = new CancellationTokenSource(60 * 1000))
                {
                    int continuous = netAPIPreviewAttributes.Continuous ? 1 : 0;
                    string queryString = "?SourceName=" + HttpUtility.UrlEncode(netAPIPreviewAttributes.SourceName, Encoding.UTF8)  + "&width=" + netAPIPreviewAttributes.PreviewWidth + 
                                        "&height=" + netAPIPreviewAttributes.PreviewHeight + "&Continuous=" + continuous;
                    string requestUri = uriString + @"/NetAPI/ImagePreview/" + queryString;
                    return await this.SendImageAsync("GET", requestUri, timeoutSource.Token).ConfigureAwait(false);

                }
            }
            catch
            {
                return new Tuple<string, byte[]>(string.Empty, null);
            }
        }



        private async Task<string> SendAsync(string method, string baseUri, CancellationToken cancellationToken)
        {
            string responseResult;
            // This is used to cancel an asynchronous call if it takes too long.
            var cancellationTaskCompletionSource = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancellationTaskCompletionSource.TrySetResult(true)))
            {
                    // Initializing the HTTP client
                    var request = (HttpWebRequest)WebRequest.Create(baseUri);
                    request.Proxy = new WebProxy();
                    request.Method = method;
                    request.Accept = "application/json";
                    request.Credentials = new NetworkCredential(UserName, Password);
                    //     The request is from a consuming app - because the app is run as an Administrator it is
                    //     much more likely to have a thread with a cancellation token set.
                    //     As such, we want to check the token before beginning to use communications
                    //     resources, which are very expensive to spin up (TLS authentication, allocation of memory
                    //     resources, etc).  This preempts the use of those resources for a situation where the
                    //     request shouldn't be fulfilled anyway.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var responseTask = request.GetResponseAsync();
                        // Wait for either the request to complete or for the user to cancel 
                        var completedTask = await Task.WhenAny(responseTask, cancellationTaskCompletionSource.Task).ConfigureAwait(false);

                        // cancelled
                        if (completedTask == cancellationTaskCompletionSource.Task)
                        {
                            //  Making damn sure that none of the extension task goes unobserved: reading Exception observes a failure
                            responseTask.ContinueWith((taskCompleted) =>
                            {
                             if (taskCompleted.Exception == null && !taskCompleted.IsCanceled)
                                 taskCompleted.Result.Close();
                             });
                            responseResult = string.Empty;
                        }
                        else
                        {
                            using (var response = await responseTask)
                            using (var stream = response.GetResponseStream())
                            using (var reader = new StreamReader(stream))
                            {
                                responseResult = await reader.ReadToEndAsync().ConfigureAwait(false);
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Throwing this upward for other places to catch.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        responseResult = ex.Message;
                    }
        }
            return responseResult;
        }


        private async Task<Tuple<string, byte[]>> SendImageAsync(string method, string baseUri, CancellationToken cancellationToken)
        {
            Tuple<string, byte[]> responseResult;

            // This is used to cancel an asynchronous call if it takes too long.
            var cancellationTaskCompletionSource = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancellationTaskCompletionSource.TrySetResult(true)))
            {
                    // Initializing the HTTP client
                    var request = (HttpWebRequest)WebRequest.Create(baseUri);
                    request.Proxy = new WebProxy();
                    request.Method = method;
                    request.Accept = "application/json";
                    request.Credentials = new NetworkCredential(UserName, Password);
                    //     The request is from a consuming app - because the app is run as an Administrator it is
                    //     much more likely to have a thread with a cancellation token set.
                    //     As such, we want to check the token before beginning to use communications
                    //     resources, which are very expensive to spin up (TLS authentication, allocation of memory
                    //     resources, etc).  This preempts the use of those resources for a situation where the
                    //     request shouldn't be fulfilled anyway.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var responseTask = request.GetResponseAsync();
                        // Wait for either the request to complete or for the user to cancel 
                        var completedTask = await Task.WhenAny(responseTask, cancellationTaskCompletionSource.Task).ConfigureAwait(false);

                        // cancelled
                        if (completedTask == cancellationTaskCompletionSource.Task)
                        {
                            //  Making damn sure that none of the extension task goes unobserved: reading Exception observes a failure
                            responseTask.ContinueWith((taskCompleted) =>
                            {
                                if (taskCompleted.Exception == null && !taskCompleted.IsCanceled)
                                    taskCompleted.Result.Close();
                            });
                            responseResult = new Tuple<string, byte[]>(string.Empty, null);
                        }
                        else
                        {
                            using (var response = await responseTask)
                            using (var stream = response.GetResponseStream())
                            {
                                var memoryStream = new MemoryStream();
                                var buffer = new byte[4096];
                                int bytesRead = 0;
                                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                                    memoryStream.Write(buffer, 0, bytesRead);
                                responseResult= new Tuple<string, byte[]>(@"Success", memoryStream.ToArray());
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Throwing this upward for other places to catch.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        responseResult = new Tuple<string, byte[]>(ex.Message, null)
;                    }
            }
            return responseResult;
        }

    }


}
