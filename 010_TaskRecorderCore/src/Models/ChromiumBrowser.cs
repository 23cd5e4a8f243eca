/*
 * Drives a Chromium-family browser through a messaging client that exchanges JSON commands with a
 * browser-side host over named pipes, one pipe per connected browser instance. Static helpers send
 * a query to every connected pipe and pick the first pipe whose reply holds a usable tab id
 * (anything but -1), returning that id with the pipe name. An instance must first run Init, which
 * sets CurrentPipeName and TabId. Every later call waits for that pipe, sends one function object
 * addressed to the pipe and tab, and reads the "message" field of the JSON reply. Navigation calls
 * then run WaitLoad, which polls the top frame and then all frames until they report "complete" or
 * the timeout ends.
 */
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using TaskRecorder.Core.Services.Chromium;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Core.Models
{
    /// <summary>
    /// Subclasses supply the browser's display name, process name and identifier. The pipe and tab
    /// state set by Init is shared by every instance method, and SwitchToTab can replace TabId
    /// later.
    /// </summary>
    public abstract class ChromiumBrowser : WebBrowser, IIdentifiable<ChromiumBrowser>
    {
        private Process _process;
        /// <summary>
        /// Pause between attempts in GetResponseAsync; with a 5 second timeout this allows about 20
        /// attempts.
        /// </summary>
        private static readonly TimeSpan GetResponseIterationDelay = TimeSpan.FromMilliseconds(250);

        #region Static

        public abstract string BrowserName { get; }
        public abstract string ProcessName { get; }

        public abstract ISerializableIdentifier<ChromiumBrowser> GetIdentifier();

        /// <summary>
        /// On Windows this is the account name from WindowsIdentity, which carries a domain or
        /// machine prefix; backslashes, hyphens and dots all become underscores, so "HOST\a.b-c"
        /// turns into "HOST_a_b_c".
        /// </summary>
        protected internal static string UserName => (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WindowsIdentity.GetCurrent().Name : Environment.UserName).Replace("\\", "_").Replace("-", "_").Replace(".", "_");

        /// <summary>
        /// Retries the header lookup across all pipes every 250 ms until at least one pipe answers
        /// or the timeout passes. A null result means the timeout or the caller's token ended the
        /// wait first. The function's own timeout is the same span in whole milliseconds.
        /// </summary>
        protected static async Task<(int tabId, string currentPipeName)> GetTabIdByHeaderAsync(string defaultPipeName, string browserName, string tabHeader, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Dictionary<string, JObject> tabs = await GetResponseAsync(new GetTabIdByTabHeaderFunction(defaultPipeName, 0, Convert.ToInt32(timeout.TotalMilliseconds)) { TabHeader = tabHeader }, tabs => (tabs.Count > 0), timeout, cancellationToken).ConfigureAwait(false);
            if (tabs is null)
            {
                throw new Exception(string.Format("ChromiumBrowser_Error_HostIsNotAvaliable", browserName));
            }

            // A pipe reports -1 when it has no tab with that header. If several pipes match, the
            // dictionary's enumeration order decides which one wins.
            KeyValuePair<string, JObject> correctTabPair = tabs.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Key) && int.TryParse(x.Value["message"].ToString(), out int tabId) && (tabId != -1));

            // When nothing matches, FirstOrDefault gives a default pair whose key is null, so the
            // blank-key test detects "no match".
            if (string.IsNullOrWhiteSpace(correctTabPair.Key))
            {
                throw new Exception(string.Format("Error_TabIsNotFound", browserName));
            }

            return (int.Parse(correctTabPair.Value["message"].ToString()), correctTabPair.Key);
        }

        /// <summary>
        /// Works like the header lookup but searches by URL; exactMatch is passed through to the
        /// host. Here a missing "message" is tolerated through ?. and that pipe is skipped. If no
        /// pipe reports a tab, it throws with the browser name and URL.
        /// </summary>
        protected static async Task<(int tabId, string currentPipeName)> GetTabIdByUrlAsync(string defaultPipeName, string browserName, string tabUrl, bool exactMatch, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(tabUrl))
            {
                throw new ArgumentException($"'{nameof(tabUrl)}' cannot be null or whitespace.", nameof(tabUrl));
            }

            Dictionary<string, JObject> tabs = await GetResponseAsync(new GetTabIdByTabUrlFunction(defaultPipeName, 0, Convert.ToInt32(timeout.TotalMilliseconds)) { TabUrl = tabUrl, ExactMatch = exactMatch }, tabs => (tabs.Count > 0), timeout, cancellationToken).ConfigureAwait(false);
            if (tabs is null)
            {
                throw new Exception(string.Format("ChromiumBrowser_Error_HostIsNotAvaliable", browserName));
            }

            foreach ((string pipeName, var message) in tabs)
            {
                if (!string.IsNullOrWhiteSpace(pipeName))
                {
                    if (int.TryParse(message["message"]?.ToString(), out int resultTabId) && (resultTabId != -1))
                    {
                        return (resultTabId, pipeName);
                    }
                }
            }

            throw new Exception(browserName + ", " + tabUrl);
        }

        /// <summary>
        /// Blocks on Result, so failures arrive wrapped in an AggregateException. The default
        /// TimeSpan is zero, so CancelAfter fires at once: exactly one attempt is made, because the
        /// predicate is checked before any delay.
        /// </summary>
        [Obsolete("Use GetTabIdByHeaderAsync")]
        protected static (int tabId, string currentPipeName) GetTabIdByHeader(string defaultPipeName, string browserName, string tabHeader) =>
            GetTabIdByHeaderAsync(null, browserName, tabHeader, default, default).Result;

        [Obsolete("Use GetTabIdByUrlAsync")]
        protected static (int tabId, string currentPipeName) GetTabIdByUrl(string defaultPipeName, string browserName, string tabUrl, bool exactMatch) =>
            GetTabIdByUrlAsync(defaultPipeName, browserName, tabUrl, exactMatch, default, default).Result;

        /// <summary>
        /// Makes one synchronous round to all pipes with no retry, and reads the "tabId" field
        /// rather than "message".
        /// </summary>
        protected static (int tabId, string currentPipeName) GetActiveTabId(string pipeName, string browserName)
        {
            Dictionary<string, JObject> activeInfo = ChromiumMessagingClient.SendWithResponseToAll(new GetActiveInfoFunction(pipeName, 0, ChromiumMessagingClient.DefaultTimeout));

            if (activeInfo.Count == 0)
            {
                throw new Exception(string.Format("ChromiumBrowser_Error_HostIsNotAvaliable", browserName));
            }
            KeyValuePair<string, JObject> correctTabPair = activeInfo.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Key) && int.TryParse(x.Value["tabId"].ToString(), out int tabId) && (tabId != -1));

            if (string.IsNullOrWhiteSpace(correctTabPair.Key))
            {
                throw new Exception(string.Format("Error_TabIsNotFound", browserName));
            }

            return (int.Parse(correctTabPair.Value["tabId"].ToString()), correctTabPair.Key);
        }

        /// <summary>
        /// The predicate is tested right after each send and before any delay, so even a zero
        /// timeout gets one attempt. A failing check waits 250 ms and sends again.
        /// </summary>
        private static async Task<Dictionary<string, JObject>> GetResponseAsync(AbstractFunction function, Func<Dictionary<string, JObject>, bool> predicate, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Dictionary<string, JObject> returnResult;

            using (var timeoutCts = new CancellationTokenSource())
            using (var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token))
            {
                // The timeout runs on its own source, linked with the caller's token, so either
                // one ends the delay.
                timeoutCts.CancelAfter(timeout);

                while (true)
                {
                    returnResult = ChromiumMessagingClient.SendWithResponseToAll(function);

                    bool isCondition = predicate(returnResult);
                    if (isCondition) break;

                    try
                    {
                        await Task.Delay(GetResponseIterationDelay, combinedCts.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        // Null tells callers that time ran out or the caller cancelled; the two
                        // cases look the same, and the last unaccepted result is dropped.
                        returnResult = null;
                        break;
                    }
                }
            }

            return returnResult;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Tab inside the browser that instance commands target. It stays 0 until Init sets it, and
        /// SwitchToTab replaces it.
        /// </summary>
        public int TabId { get; set; } = 0;

        /// <summary>
        /// Pipe of the browser instance chosen by Init. Every instance command is sent to it.
        /// </summary>
        public string CurrentPipeName { get; protected set; }

        /// <summary>
        /// Each read makes a full round trip through GetURL and can throw.
        /// </summary>
        public override string URL => GetURL();

        #endregion

        #region .ctor

        protected ChromiumBrowser()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Forwards with null launch arguments, so the incognito test in the full overload is
        /// false.
        /// </summary>
        protected void Init(string defaultPipeName, CancellationToken cancellationToken)
        {
            Init(defaultPipeName, launchArguments: null, cancellationToken);
        }

        /// <summary>
        /// Passes a null incognitoArg, so createNewWindow is always false on this path.
        /// </summary>
        protected void Init(string defaultPipeName, string launchArguments, CancellationToken cancellationToken)
        {
            Init(defaultPipeName, launchArguments, incognitoArg: null, cancellationToken);
        }

        ISerializableIdentifier IIdentifiable.GetIdentifier() => GetIdentifier();

        /// <summary>
        /// When some pipe already answers and the launch arguments don't contain incognitoArg, it
        /// reuses an existing pipe and asks it to open a new window. Otherwise it waits up to 15
        /// seconds for the first pipe to connect and adopts that pipe's active tab. Example:
        /// launchArguments "--incognito" with incognitoArg "--incognito" forces the waiting branch
        /// even when a browser is already connected.
        /// </summary>
        protected void Init(string defaultPipeName, string launchArguments, string incognitoArg, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(defaultPipeName))
            {
                throw new ArgumentNullException(nameof(defaultPipeName));
            }

            var activeInfo = ChromiumMessagingClient.SendWithResponseToAll(new GetActiveInfoFunction(defaultPipeName, 0, ChromiumMessagingClient.DefaultTimeout));
            bool createNewWindow = (launchArguments != null) && (incognitoArg != null) && launchArguments.Contains(incognitoArg);

            if ((activeInfo.Count > 0) && !createNewWindow)
            {
                // Last() takes the final entry in the dictionary's enumeration order.
                CurrentPipeName = activeInfo.Last().Key;

                try
                {
                    TabId = int.Parse(ChromiumMessagingClient.SendWithResponse(new CreateWindowFunction(CurrentPipeName, 0, ChromiumMessagingClient.DefaultTimeout))["tabId"].ToString());
                }
                catch
                {
                    // The bare catch covers send failures, a missing "tabId" and parse errors
                    // alike. In each case TabId ends at 0.
                    TabId = 0;
                }
            }
            else
            {
                // Wait for the first available connection
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    CurrentPipeName = ChromiumMessagingClient.WaitFirstConnection(defaultPipeName, cts.Token);
                }

                // A null pipe name here means no host connected within the 15 seconds.
                if (CurrentPipeName is null)
                {
                    throw new Exception(string.Format("ChromiumBrowser_Error_HostIsNotAvaliable", BrowserName));
                }

                // If the reply has no "tabId", TabId keeps its previous value, which is 0 on a new
                // instance.
                JToken tabId = ChromiumMessagingClient.SendWithResponse(new GetActiveInfoFunction(CurrentPipeName, 0, ChromiumMessagingClient.DefaultTimeout))["tabId"];

                if (tabId is not null)
                {
                    TabId = int.Parse(tabId.ToString());
                }
            }

        }

        /// <summary>
        /// On success the reply's "message" is an object holding "url". A scalar message, one with
        /// no child values, is thrown as the error text.
        /// </summary>
        private string GetURL()
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            JToken result = ChromiumMessagingClient.SendWithResponse(new GetUrlFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout))["message"];

            if (result.HasValues)
            {
                return result["url"].ToString();
            }
            else
            {
                throw new Exception(result.ToString());
            }
        }

        public override void Navigate(string url, int timeoutMilliseconds)
        {
            url = GuardUrl(url);
            // Runs after GuardUrl. Backslashes are escaped first so the backslashes added before
            // quotes and apostrophes are not doubled again. Example: C:\a"b becomes C:\\a\"b.
            url = url.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");

            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMilliseconds))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            // The host answers "complete" on success; any other text is thrown as the error.
            string result = ChromiumMessagingClient.SendWithResponse(new NavigateFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout) { Url = url })["message"].ToString();

            if (result != "complete")
            {
                throw new Exception(result);
            }

            // Navigation only returns once WaitLoad, given the same timeout, has seen the frames
            // finish.
            WaitLoad(timeoutMilliseconds: timeoutMilliseconds);
        }

        /// <summary>
        /// Shared by GoBack and GoForward. If the first reply holds a "version" key, it pauses 500
        /// ms, waits for the pipe and uses the reply of a separate CheckUrl command instead. The
        /// resulting status must be "complete", which leads to WaitLoad; any other status is
        /// thrown.
        /// </summary>
        private void CheckUrl(int timeout_ms, JObject response)
        {
            if (response.ContainsKey("version"))
            {
                Task.Delay(500).Wait();

                using (CancellationTokenSource cts = new CancellationTokenSource(timeout_ms))
                {
                    ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
                }

                response = ChromiumMessagingClient.SendWithResponse(new CheckUrlFunction(CurrentPipeName, TabId, timeout_ms));
            }

            JToken result = response["message"];

            // Example: {"message":{"response":"complete"}} gives "complete", while {"message":"No
            // tab"} gives "No tab".
            string status = result.HasValues && result.ToObject<JObject>().ContainsKey("response") ? result["response"].ToString() : result.ToString();

            if (status == "complete")
            {
                WaitLoad(timeoutMilliseconds: timeout_ms);
            }
            else
            {
                throw new Exception(status);
            }
        }

        public override void GoBack(int timeoutMilliseconds)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMilliseconds))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            // The command carries DefaultTimeout, whereas GoForward passes the caller's timeout;
            // the caller's value still bounds the connection wait and CheckUrl.
            JObject response = ChromiumMessagingClient.SendWithResponse(new GoBackFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout));

            CheckUrl(timeoutMilliseconds, response);
        }

        public override void GoForward(int timeoutMilliseconds)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMilliseconds))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            JObject response = ChromiumMessagingClient.SendWithResponse(new GoForwardFunction(CurrentPipeName, TabId, timeoutMilliseconds));

            CheckUrl(timeoutMilliseconds, response);
        }

        /// <summary>
        /// Same reply check as Navigate, but the URL is not reloaded or escaped; only the tab is
        /// refreshed.
        /// </summary>
        public override void RefreshPage(int timeoutMilliseconds)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMilliseconds))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            string result = ChromiumMessagingClient.SendWithResponse(new RefreshPageFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout))["message"].ToString();

            if (result == "complete")
            {
                WaitLoad(timeoutMilliseconds: timeoutMilliseconds);
            }
            else
            {
                throw new Exception(result);
            }
        }

        /// <summary>
        /// Runs in two phases under one deadline. Phase one polls frame 0 until a final reply
        /// arrives and notes any "version". Phase two runs only if a version was seen; it asks for
        /// every frame's state until none is still loading. Example: a 15000 ms timeout gives each
        /// frame query a host wait of 3750 ms and a command timeout of 5250 ms.
        /// </summary>
        public override void WaitLoad(CancellationToken ct = default, int timeoutMilliseconds = 15000)
        {
            // Links the caller's token with the timeout; both loops test it only at the top of
            // each pass.
            CancellationTokenSource linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(ct);

            linkedCancellationToken.CancelAfter(timeoutMilliseconds);

            string status = null;
            bool isOk = false;

            string chromeVersion = null;

            JToken message = null;

            while (!linkedCancellationToken.Token.IsCancellationRequested)
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, linkedCancellationToken.Token);

                var response = ChromiumMessagingClient.SendWithResponse(new WaitLoadFunction(CurrentPipeName, TabId, timeoutMilliseconds) { FrameId = 0 });

                message = response["message"];

                // A reply that is an object with "frameId" but no "response" is not final, so the
                // loop sends again right away with no delay.
                if (!(message is JObject messageObject) || !messageObject.ContainsKey("frameId") || messageObject.ContainsKey("response"))
                {
                    // For a wrapped reply the status is the inner "response"; otherwise it is the
                    // message text, which for an object is its whole JSON.
                    status = message.HasValues && message.ToObject<JObject>().ContainsKey("frameId") ? message["response"].ToString() : message.ToString();
                    // ?? keeps the first "version" seen across passes.
                    chromeVersion = chromeVersion ?? (response.HasValues && response.ToObject<JObject>().ContainsKey("version") ? response["version"].ToString() : null);
                    // A "EVVIVIO" status keeps polling. Any other status accepted above ends the
                    // top-frame pass.
                    if (status == "EVVIVIO")
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // Throws here only for an object reply with "response" and no "frameId" and a status
            // other than "complete". It reports timeout when the deadline passed and the host's
            // status otherwise. Other reply shapes fall through.
            if (status != "complete" && message is JObject reply && reply.ContainsKey("response") && !reply.ContainsKey("frameId"))
            {
                if (linkedCancellationToken.IsCancellationRequested)
                {
                    throw new Exception("ChromiumBrowser_Error_ServerIsNotAvailible");
                }
                else
                {
                    throw new Exception($"Frame {0}: {status}");
                }
            }

            // A frame blocks the wait only if its response is neither "complete" nor Chrome's
            // error for a missing message receiver. Frames with nothing listening are therefore
            // ignored.
            Func<JToken, bool> frameIsIncomplete = c => c["message"]["response"].ToString() != "complete";
            Func<JToken, bool> frameIsReachable = c => c["message"]["response"].ToString() != "Could not establish connection. Receiving end does not exist.";

            JObject framesResponse = null;

            while (!linkedCancellationToken.Token.IsCancellationRequested && (chromeVersion != null))
            {
                try
                {
                    ChromiumMessagingClient.WaitForConnection(CurrentPipeName, linkedCancellationToken.Token);
                    // Any failure in the wait or the send is retried at once, as long as the
                    // deadline has not passed.
                    framesResponse = ChromiumMessagingClient.SendWithResponse(new WaitAllFramesFunction(CurrentPipeName, TabId, (timeoutMilliseconds / 4) + 1_500) { WaitTimeout = timeoutMilliseconds / 4 });
                }
                catch
                {
                    continue;
                }

                // Frames without a "response" key are skipped. isOk is true when no remaining
                // frame blocks.
                isOk = framesResponse["message"].Children().Where(c => c.ToObject<JObject>().ContainsKey("response")).FirstOrDefault(y => frameIsIncomplete(y) && frameIsReachable(y)) == null;
                if (isOk)
                {
                    break;
                }
            }

            // This also covers a timeout with no version seen, where phase two never ran and isOk
            // is still false. Finishing without a timeout returns normally even if isOk is false.
            if (linkedCancellationToken.IsCancellationRequested && !isOk)
            {
                throw new Exception("ChromiumBrowser_Error_Unloaded");
            }
        }

        /// <summary>
        /// Errors are swallowed, including a reply other than "complete". The 1.5 second pause
        /// always runs afterwards.
        /// </summary>
        public override void Close()
        {
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
                }

                var result = ChromiumMessagingClient.SendWithResponse(new CloseFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout))["message"].ToString();
                if (result != "complete")
                {
                    throw new Exception(result);
                }
            }
            catch
            {
            }

            Task.Delay(1_500).Wait();
        }

        /// <summary>
        /// Strips zero-width spaces, doubles backslashes and wraps the snippet so it may use a
        /// top-level return. The newline before the closing brace keeps a trailing // comment from
        /// hiding it. Example: "return 1" becomes "function func(){ return 1\n}; func();". A
        /// timeout of 0 selects DefaultTimeout.
        /// </summary>
        public override string ExecuteJSCode(string jscode, int timeoutMs)
        {
            jscode = jscode.Replace(@"\", @"\\").Replace("\u200B", string.Empty);

            jscode = "function func(){ " + jscode + Environment.NewLine + "}; func();";
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            var result = ChromiumMessagingClient.SendWithResponse(new ExecuteJsCodeFunction(CurrentPipeName, TabId, timeoutMs == 0 ? ChromiumMessagingClient.DefaultTimeout : timeoutMs) { FrameId = 0, JsCode = jscode })["message"];

            // The reply may come wrapped as {frameId, response}; the inner object carries
            // "haveError" and "text".
            var response = result.HasValues && result.ToObject<JObject>().ContainsKey("frameId") ? result["response"]! : result;

            if (response["haveError"]!.Value<bool>())
            {
                throw new Exception(response["text"]!.ToString());
            }
            else
            {
                // Returns null when the result has no "text".
                return response["text"]?.ToString();
            }
        }

        /// <summary>
        /// Targets frame 0 only. An object reply holds "html", and a scalar reply is thrown as the
        /// error.
        /// </summary>
        public override string GetHTML()
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            var result = ChromiumMessagingClient.SendWithResponse(new GetHtmlFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout) { FrameId = 0 })["message"];

            var response = result.HasValues && result.ToObject<JObject>().ContainsKey("frameId") ? result["response"]! : result;

            if (response.HasValues)
            {
                return response["html"].ToString();
            }
            else
            {
                throw new Exception(response.ToString());
            }
        }

        public override string[] GetFramesHtml()
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            var result = ChromiumMessagingClient.SendWithResponse(new GetFramesHtmlFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout) { FrameId = 0 })["message"];

            var response = result.HasValues && result.ToObject<JObject>().ContainsKey("frameId") ? result["response"]! : result;

            // "frames" must be an array of strings. If it is missing, the whole reply is thrown.
            var content = response["frames"]?.ToObject<string[]>();

            if (content is not null)
            {
                return content;
            }
            else
            {
                throw new Exception(response.ToString());
            }
        }

        public override WebElement FindElement(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancel, CancellationToken cancellationToken = default)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMilliseconds))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            // The host searches for timeoutMilliseconds, and the command gets 1 extra second so
            // the host's answer can arrive before the command times out.
            var result = ChromiumMessagingClient.SendWithResponse(new FindElementFunction(CurrentPipeName, TabId, timeoutMilliseconds + 1_000) { Path = path, SearchBy = searchBy.ToString()!, SearchTimeout = timeoutMilliseconds })["message"];

            // The reply is either {frameId, elementId} or a bare id in frame 0, and -1 means not
            // found, which returns null. If parsing fails, the raw reply is thrown as text.
            try
            {
                if (result.HasValues && result.ToObject<JObject>().ContainsKey("frameId"))
                {
                    long id = long.Parse(result["elementId"].ToString());

                    if (id == -1)
                    {
                        return null;
                    }

                    return new ChromiumElement(browser: this, tabId: TabId, elementId: id, frameId: long.Parse(result["frameId"].ToString()));
                }
                else
                {
                    long id = long.Parse(result.ToString());

                    if (id == -1)
                    {
                        return null;
                    }

                    return new ChromiumElement(browser: this, tabId: TabId, elementId: id, frameId: 0);
                }
            }
            catch
            {
                throw new Exception(result.ToString());
            }
        }

        /// <summary>
        /// The reply takes one of three forms. An array holds one {message:{frameId,response}}
        /// entry per frame. An object maps "0".."n-1" to ids in frame 0. A scalar carries an error,
        /// or "-1" for no match, which gives an empty list.
        /// </summary>
        public override List<WebElement> FindElements(string path, ElementSearchBy searchBy, int timeoutMilliseconds, Action checkPauseOrCancel, CancellationToken cancellationToken = default)
        {
            List<WebElement> elements = new List<WebElement>();

            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMilliseconds))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            var result = ChromiumMessagingClient.SendWithResponse(new FindElementsFunction(CurrentPipeName, TabId, timeoutMilliseconds + 1_000) { Path = path, SearchBy = searchBy.ToString()!, SearchTimeout = timeoutMilliseconds })["message"];

            if (result.HasValues)
            {
                if (result is JArray)
                {
                    foreach (var res in result.Children())
                    {
                        var response = res["message"];

                        long frameId = long.Parse(response["frameId"].ToString());
                        var content = response["response"];

                        if (content.HasValues)
                        {
                            // Count() counts the object's children and each id is looked up by its
                            // string index, so the keys must run without gaps from "0". Example:
                            // {"0":"12","1":"15"} gives elements 12 and 15.
                            for (int i = 0; i < content.Count(); i++)
                            {
                                elements.Add(new ChromiumElement(browser: this, tabId: TabId, elementId: long.Parse(content[i.ToString()].ToString()), frameId: frameId));
                            }
                        }
                        else
                        {
                            // A frame's error is only logged as a warning, so other frames'
                            // results are still returned. "-1" means that frame had no match and
                            // is not logged.
                            string err = content.ToString();
                            if (err != "-1")
                            {
                                NLog.LogManager.GetCurrentClassLogger().Warn(string.Format("ChromiumBrowser_Warning_FindElements", frameId, CurrentPipeName, err));
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < result.Count(); i++)
                    {
                        long id = long.Parse(result[i.ToString()].ToString());

                        elements.Add(new ChromiumElement(browser: this, tabId: TabId, elementId: id, frameId: 0));
                    }
                }
            }
            else
            {
                string err = result.ToString();

                if (err != "-1")
                {
                    throw new Exception(err);
                }
            }

            return elements;
        }

        /// <summary>
        /// The reply is read but not checked, and TabId is left unchanged, so later commands still
        /// go to the previous tab.
        /// </summary>
        public override void CreateTab()
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            var result = ChromiumMessagingClient.SendWithResponse(new CreateTabFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout))["message"].ToString();
        }

        public override void SwitchToTab(string tabTitle)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            // Only the current pipe is searched. A result of -1 throws; any other id becomes the
            // target of later commands.
            int tabId = int.Parse(ChromiumMessagingClient.SendWithResponse(new GetTabIdByTabHeaderFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout) { TabHeader = tabTitle })["message"].ToString());

            if (tabId == -1)
            {
                throw new Exception(string.Format("Error_TabIsNotFound", CurrentPipeName));
            }

            TabId = tabId;
        }

        public override IReadOnlyList<string> GetOpenedTabs()
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                ChromiumMessagingClient.WaitForConnection(CurrentPipeName, cts.Token);
            }

            // The "message" text is parsed again as JSON, and the list holds each tab's "title" in
            // the order returned.
            return JToken.Parse(ChromiumMessagingClient.SendWithResponse(new TabGetActiveTabsFunction(CurrentPipeName, TabId, ChromiumMessagingClient.DefaultTimeout))["message"].ToString()).Select(tab => tab.Value<string>("title")).ToArray();
        }

        /// <summary>
        /// Matches ProcessName without its extension, ignoring case, so "chrome.exe" matches
        /// processes named "chrome". Only processes in the current session are included.
        /// CloseMainWindow only asks each window to close; there is no wait and no kill.
        /// </summary>
        public override void CloseBrowser()
        {
            int sessionId = Process.GetCurrentProcess().SessionId;
            var processes = Process.GetProcesses().Where(x => string.Equals(x.ProcessName, Path.GetFileNameWithoutExtension(ProcessName), StringComparison.InvariantCultureIgnoreCase) && (x.SessionId == sessionId));

            foreach (var process in processes)
            {
                process.CloseMainWindow();
            }
        }

        #endregion
    }
}
