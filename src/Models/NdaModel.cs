/*
 * A singleton that saves the NDA form to a per-user JSON file and posts the entered email, name
 * and server build as form data to a statistics endpoint. Each post starts on the current
 * dispatcher and returns before it finishes. Results come back only through the NdaRequestComplete
 * and NdaRequestError actions that subscribers assign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using Common.Installer.Core.DataModels;
using Common.Installer.Core.Helpers;

namespace Common.Installer.Core.Models
{
    public class NdaModel
    {
        private const string StatisticUrl = "https://statistic.vendor.example/trial/nda";

        private static NdaModel _instance;

        public static NdaModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NdaModel();
                }
                return _instance;
            }
        }
        
        public Action<Exception> NdaRequestError;
        public Action<HttpResponseMessage> NdaRequestComplete;
        
        protected NdaModel()
        {
        }
        
        /// <summary>
        /// Writes nda.json beside id.dat, in the app-data folder of the product (of its Chinese build
        /// under "&lt;name&gt; cn").
        /// </summary>
        public void SaveModelToFile(NdaDataModel ndaDataModel)
        {
            BootstrapperDataModel dataModel = BootstrapperModel.Instance.BootstrapperDataModel;
            string appDataFolderName = dataModel.IsChineseVersion ? $"{dataModel.ApplicationName} cn" : dataModel.ApplicationName;
            string appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appDataFolderName);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(appDataDirectory);
            File.WriteAllText(Path.Combine(appDataDirectory, "nda.json"), SerializeHelper.SerializeObject(ndaDataModel));
        }

        public void SendStatistic(string email, string name)
        {

            string build = ProgressModel.Instance.GetServerVersion().ToString();
            Dictionary<string, string> requestValues = new Dictionary<string, string>
            {
                {"email", email},
                {"name", name},
                { "build", build},
            };

            // Invoke returns once the async lambda reaches its first await, so the caller does not
            // wait for the POST.
            Dispatcher.CurrentDispatcher.Invoke(async () => await RequestPost(StatisticUrl, OnNdaRequestComplete, OnNdaRequestError, requestValues));
        }
        
        public void CheckStatisticUrlAvailable()
        {
            // Posts an empty form with no completion callback, so a reachable endpoint shows only
            // as the absence of NdaRequestError.
            Dispatcher.CurrentDispatcher.Invoke(async () => await RequestPost(StatisticUrl, null, OnNdaRequestError));
        }

        /// <summary>
        /// Uses a new HttpClient per call. PostAsync does not throw on error status codes, so any
        /// HTTP reply, including 4xx or 5xx, goes to OnComplete. Network failures and other
        /// exceptions go to OnError, or are dropped when it is null.
        /// </summary>
        private async Task RequestPost(string url, Action<HttpResponseMessage> OnComplete = null, Action<Exception> OnError = null, Dictionary<string, string> values = null)
        {
            HttpClient client = new HttpClient();
            
            values = values ?? new Dictionary<string, string>();
            var content = new FormUrlEncodedContent(values);
                
            try
            {
                HttpResponseMessage response = await client.PostAsync(url, content);
                OnComplete?.Invoke(response);
            }
            catch (Exception e)
            {
                OnError?.Invoke(e);
            }
        }

        private void OnNdaRequestError(Exception error)
        {
            NdaRequestError?.Invoke(error);
        }

        private void OnNdaRequestComplete(HttpResponseMessage respose)
        {
            NdaRequestComplete?.Invoke(respose);
        }
    }
}
