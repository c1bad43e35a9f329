/*
 * Posts installer events as form data, taking the client id and application name from
 * BootstrapperModel and the bundle version from the engine. One lazily created instance reuses a
 * single HttpClient for every post.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Common.Installer.Core.Enums;
using Common.Installer.Core.Models;

namespace Common.Installer.Core.Helpers
{
    /// <summary>
    /// Posts installer events to the address in the bundle's "AnalyticsUrl" string variable.
    /// </summary>
    public class AnalyticsHelper
    {
        private const string AnalyticsUrlVariable = "AnalyticsUrl";

        private static AnalyticsHelper _instance;

        public static AnalyticsHelper Instance => _instance ?? (_instance = new AnalyticsHelper());

        private readonly HttpClient _httpClient = new HttpClient();

        private AnalyticsHelper()
        {
        }

        /// <summary>
        /// True only when the server accepted the event; any failure gives false and never throws.
        /// </summary>
        public async Task<bool> SendEvent(AnalyticsEventsEnum analyticsEvent, string value)
        {
            try
            {
                // The engine and model are read inside the try, so any exception while reading
                // them also ends as false.
                var engine = BootstrapperModel.Instance.GetBootstrapper().Engine;
                var dataModel = BootstrapperModel.Instance.BootstrapperDataModel;
                var values = new Dictionary<string, string>
                {
                    { "event", analyticsEvent.ToString() },
                    { "value", value },
                    { "clientId", dataModel.ClientId },
                    { "application", dataModel.ApplicationName },
                    { "version", engine.FormatString("[WixBundleVersion]") },
                };
                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // UI thread.
                var response = await _httpClient.PostAsync(engine.StringVariables[AnalyticsUrlVariable], new FormUrlEncodedContent(values)).ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                // ExceptionMessage adds the messages of inner exceptions. Logger drops this line
                // if it has not been initialised.
                Logger.Error("Analytics event not sent: " + e.ExceptionMessage());
                return false;
            }
        }
    }
}
