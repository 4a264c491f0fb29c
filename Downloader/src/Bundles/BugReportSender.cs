/*
 * Sends a bug report in two stages. The zipped log is uploaded first as a base64 form field, and
 * the URL that the files server returns is then posted to the report endpoint together with the
 * user's text, email and installer data. Send runs the stages in that order because the second one
 * needs the first one's URL. A failure in either stage is logged and rethrown, so the report form
 * is never posted when the upload fails. Both endpoint addresses are read from the configuration,
 * with built-in defaults.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Downloader.Configuration;
using Downloader.Logging;
using Newtonsoft.Json;

namespace Downloader.Bundles
{
    public static class BugReportSender
    {
        /// <summary>
        /// Nothing is swallowed here, so callers must await this and handle exceptions. The zip
        /// stream is read but not disposed, so the caller still owns it.
        /// </summary>
        public static async Task Send(string text, string email, string installerData, MemoryStream zipMemoryStream, IConfiguration configuration, ILogger logger)
        {
            string logUrl;
            try
            {
                logUrl = await UploadLogAndGetUrl(zipMemoryStream, configuration, logger);
            }
            catch (Exception ex)
            {
                logger.Error("BugReportSender: Failed to send zip", ex);
                throw;
            }

            try
            {
                await SendReportFinal(text, email, installerData, logUrl, configuration, logger);
            }
            catch (Exception ex)
            {
                logger.Error("BugReportSender: Failed to send bugreport", ex);
                throw;
            }
        }

        private static async Task<string> UploadLogAndGetUrl(MemoryStream zipMemoryStream, IConfiguration configuration, ILogger logger)
        {
            var filesServerUrl = configuration.GetValue("bugreport:server-files-url", "http://logs.example/");
            logger.Info("Upload log zip to server url = " + filesServerUrl);

            // ToArray copies the whole buffer whatever the stream's Position is, so the caller
            // need not rewind it. The base64 text is URL-encoded because its '+', '/' and '='
            // characters would otherwise be read as form syntax.
            var contentBase64 = Convert.ToBase64String(zipMemoryStream.ToArray());
            var zipForm = new StringContent(
                "fileExtension=zip" +
                "&content=" + System.Web.HttpUtility.UrlEncode(contentBase64),
                System.Text.Encoding.UTF8,
                "application/x-www-form-urlencoded");

            using var httpClient = new HttpClient();
            using var response = await httpClient.PostAsync(filesServerUrl, zipForm);
            
            // Only 200 counts as success here. Any other status, including other 2xx codes, aborts
            // the upload and with it the whole report.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception("Zip server response.StatusCode = " + response.StatusCode);
            }

            var responseString = await response.Content.ReadAsStringAsync();
            logger.Info("Zip server response = " + responseString);
            // The response is read as JSON with url and error fields. Only url is returned, and
            // the error field is parsed but never inspected.
            return JsonConvert.DeserializeAnonymousType(responseString, new { url = "", error = "" }).url;
        }

        private static async Task SendReportFinal(string text, string email, string installerData, string logUrl, IConfiguration configuration, ILogger logger)
        {
            var bugreportUrl = configuration.GetValue("bugreport:server-url", "https://bugreports.example/add_preloader_bug");
            logger.Info("Sending bugreport form to = " + bugreportUrl);

            var webForm = new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("text", text),
                new System.Collections.Generic.KeyValuePair<string, string>("email", email),
                new System.Collections.Generic.KeyValuePair<string, string>("installerdata", installerData),
                new System.Collections.Generic.KeyValuePair<string, string>("logurl", logUrl)
            });

            // retries on fail
            int triesMax = 3;
            // There are up to three attempts with a two-second wait between them. If attempt 1
            // fails, the code waits; if attempt 2 fails, it waits again; if attempt 3 fails, its
            // exception is rethrown to Send. A successful attempt breaks out of the loop at once.
            for (int tryNumber = 1; tryNumber <= triesMax; tryNumber++)
            {
                try
                {
                    using var httpClient = new HttpClient();
                    var response = await httpClient.PostAsync(bugreportUrl, webForm);
                    // The body is read and traced before the status check, so the server's reply
                    // is logged even for responses that then fail.
                    logger.Trace("Bugreport response: " + await response.Content.ReadAsStringAsync());
                    response.EnsureSuccessStatusCode();
                    break;
                }
                catch (Exception ex)
                {
                    logger.Warning("Bugreport send failed", ex);
                    if (tryNumber != triesMax)
                    {
                        await Task.Delay(2000);
                    }
                    else
                        throw;
                }
            }
        }
    }
}
