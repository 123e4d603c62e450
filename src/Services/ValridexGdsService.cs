/*
 * Drives a headless Chrome session through a web agent portal. LoginAndBuildReportUrlAsync signs
 * an account in, runs a quick-entry search for one date, reads the session id from the resulting
 * address and returns a report viewer URL together with the still-open browser wrapped in a
 * session. GetClientIdForPnrAsync then reuses that browser to open one booking record at a time,
 * and ExtractClientId picks a client code out of its contact rows. Login first uses the page's own
 * jQuery button handler and falls back to posting credentials to the login web service from inside
 * the page. On login failure, DescribeFailure saves a screenshot and the page source, and the
 * browser is quit.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;
using RalviBex.Models;

namespace RalviBex.Services
{
    /// <summary>
    /// Holds no per-login state: each login creates its own ChromeDriver, and later calls reach
    /// that driver only through the session object returned on success.
    /// </summary>
    public class ValridexGdsService : IValridexGdsService
    {
        /// <summary>
        /// Read once at construction; supplies the optional chromedriver path and the marker text
        /// that precedes a client code.
        /// </summary>
        private readonly ValridexOptions _options;
        private readonly ILogger<ValridexGdsService> _logger;

        // عناوين سطور جهات الاتصال التي يُفضَّل استخراج رمز العميل منها (ADDRESS2 / ADDRESS3).
        private static readonly Regex AddressLine23 =
            new(@"\bADD(?:RESS|R)?\s*[23]\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// options.Value is captured here, so configuration changes after construction are not seen
        /// by this instance.
        /// </summary>
        public ValridexGdsService(IOptions<ValridexOptions> options, ILogger<ValridexGdsService> logger)
        {
            _options = options.Value;
            _logger = logger;
        }

        // =========================================================================
        // تسجيل الدخول + بناء رابط التقرير + الإبقاء على المتصفح مفتوحاً بعد الدخول
        // التسلسل: login → QuickEntry sr/dd/dd → Viewer URL
        // =========================================================================
        public async Task<ValridexLoginResult> LoginAndBuildReportUrlAsync(ValridexSign account, DateOnly searchDate, CancellationToken ct)
        {
            // Builds the quick-entry command from the search date with an invariant en-US month
            // abbreviation. For example, day 5 of a month abbreviated Mar gives "05" and "Mar",
            // and the command "sr/05Mar/05Mar", which uses the same date as both start and end.
            string day = searchDate.ToString("dd");
            string monthAbbr = searchDate.ToString("MMM", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
            string quickSearch = $"sr/{day}{monthAbbr}/{day}{monthAbbr}";

            var chromeOptions = new ChromeOptions();
            // --headless=new: وضع الخلفية الحديث في كروم
            chromeOptions.AddArgument("--headless=new");
            chromeOptions.AddArgument("--window-size=1920,1080");
            chromeOptions.AddArgument("--no-sandbox");
            chromeOptions.AddArgument("--disable-gpu");
            chromeOptions.AddArgument("--disable-dev-shm-usage");
            // إخفاء علامة الأتمتة (navigator.webdriver)
            chromeOptions.AddArgument("--disable-blink-features=AutomationControlled");
            chromeOptions.AddExcludedArgument("enable-automation");
            // عدم تحميل الصور - غير مفيدة لنا وتُبطئ الصفحة
            chromeOptions.AddUserProfilePreference("profile.managed_default_content_settings.images", 2);

            // Declared outside the try so both catch blocks can quit whatever driver was created;
            // it stays null if CreateDriver itself throws.
            ChromeDriver? driver = null;
            // Shared with the Task.Run lambda, which overwrites it before each stage. Whichever
            // path reports a failure reads the last value reached, so messages name the stage
            // where the work stopped.
            string step = "تشغيل المتصفح";
            try
            {
                driver = CreateDriver(chromeOptions);
                // Each element lookup below polls for up to 20 seconds; navigations give up after
                // 30 seconds.
                var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(20));
                driver.Manage().Timeouts().PageLoad = TimeSpan.FromSeconds(30);

                // Set only when the site itself gives a reason for refusing the login, such as
                // rejected credentials or an OTP requirement, so that reason is reported in place
                // of a generic timeout message.
                string? loginError = null;

                // كل الخطوات blocking (Find/Click/SendKeys) داخل Task.Run مع CancellationToken
                string? reportUrl = await Task.Run(() =>
                {
                    try
                    {
                        // Only WebDriverTimeoutException is caught inside this lambda. Other
                        // failures, such as unparsable JSON from the login service, escape through
                        // the await into the outer catch (Exception).
                        step = "فتح صفحة الدخول";
                        driver.Navigate().GoToUrl(account.LoginUrl);
                        step = "إدخال اسم المستخدم وكلمة المرور";
                        wait.Until(ElementExists(By.Id("txtSineCode"))).SendKeys(account.Username);
                        // The stored password is decoded just before typing; a value that is not
                        // valid Base64 throws a FormatException here.
                        wait.Until(ElementExists(By.Id("txtPassword"))).SendKeys(DecryptPassword(account.PasswordEncrypted));

                        // زر الدخول btnLogin ليس نوع submit، بل تتعامل معه دالة jQuery مرتبطة عبر .on("click").
                        // إن لم يكن المعالج جاهزاً يتم الدخول مباشرة عبر خدمة DoLogin.
                        step = "انتظار جاهزية صفحة الدخول (jQuery)";
                        if (WaitForLoginScriptReady(driver))
                        {
                            step = "الضغط على زر الدخول";
                            wait.Until(ElementToBeClickable(By.Name("btnLogin"))).Click();
                        }
                        else
                        {
                            step = "الدخول المباشر عبر خدمة الدخول (DoLogin)";
                            // The password is decoded a second time here because the earlier
                            // decoded value was not kept.
                            string? directError = LoginViaService(driver, account.Username, DecryptPassword(account.PasswordEncrypted));
                            if (directError != null)
                            {
                                loginError = directError;
                                return null;
                            }
                            // تم الانتقال إلى العنوان الجديد داخل الدالة
                        }

                        step = "انتظار نتيجة الدخول";
                        // Both login paths meet here; a null outcome means the quick-entry tab
                        // became visible.
                        string? outcome = WaitForLoginOutcome(driver);
                        if (outcome != null)
                        {
                            loginError = outcome;
                            return null;
                        }

                        step = "فتح تبويب البحث السريع (ui-id-2)";
                        wait.Until(ElementToBeClickable(By.Id("ui-id-2"))).Click();
                        step = "كتابة أمر البحث السريع";
                        var quickEntry = wait.Until(ElementExists(By.Id("ContentPlaceHolder1_ContentPlaceHolder1_txtQuickEntryCommand")));
                        quickEntry.SendKeys(quickSearch);
                        wait.Until(ElementToBeClickable(By.Id("btnQuickEntry"))).Click();

                        step = "استخراج رقم الجلسة";
                        // A fixed five-second pause gives the search time to navigate, so the
                        // session id can be read from the resulting address.
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                        string currentUrl = driver.Url;
                        string baseUrl = BuildBaseUrl(account.LoginUrl);
                        string sessionId = ExtractSessionId(currentUrl, baseUrl);
                        // For example, with base B, session S, account Id 7 and currency USD, the
                        // result is "BViewer.aspx?t=html&varssessionid=S$7*USD"; the literal $ and
                        // * separate the account fields.
                        return $"{baseUrl}Viewer.aspx?t=html&varssessionid={sessionId}${account.Id}*{account.Currency}";
                    }
                    catch (WebDriverTimeoutException)
                    {
                        // Turns an element timeout into a null report URL, so the branch after the
                        // await handles it together with explicit login refusals.
                        return null;
                    }
                }, ct);

                if (reportUrl == null)
                {
                    // The diagnostics are captured before Quit, because the screenshot and page
                    // source need a live browser.
                    string detail = DescribeFailure(driver, account, step);
                    driver.Quit();
                    string reason = loginError ?? $"انتهت المهلة عند خطوة: {step}. {detail}";
                    return new ValridexLoginResult(false, null, reason, null);
                }

                // النجاح: المتصفح يبقى مفتوحاً حتى نستخرج ClientId من كل PNR
                var session = new ValridexSeleniumSession(driver);
                // On success the driver is not quit; ownership passes to the returned session,
                // which GetClientIdForPnrAsync later casts back to reach the same browser.
                return new ValridexLoginResult(true, reportUrl, null, session);
            }
            catch (WebDriverTimeoutException)
            {
                // Reached for timeouts raised outside the lambda. driver may still be null here,
                // and DescribeFailure returns an empty string in that case.
                string detail = DescribeFailure(driver, account, step);
                driver?.Quit();
                return new ValridexLoginResult(false, null, $"انتهت المهلة عند خطوة: {step}. {detail}", null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "فشل تسجيل الدخول لحساب {Id} عند خطوة: {Step}", account.Id, step);
                if (driver != null)
                    DescribeFailure(driver, account, step);
                driver?.Quit();
                // Only the first line of the exception message is kept, because Selenium messages
                // often add multi-line driver details.
                return new ValridexLoginResult(false, null, $"{step}: {ex.Message.Split('\n')[0]}", null);
            }
        }

        /// <summary>
        /// Polls for up to 15 seconds until jQuery is loaded, btnLogin exists and a click handler
        /// is registered on it in jQuery's internal event data. Returns true as soon as all three
        /// hold, and false on timeout, which makes the caller post the login directly.
        /// </summary>
        private bool WaitForLoginScriptReady(IWebDriver driver)
        {
            try
            {
                var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(15));
                return wait.Until(d =>
                {
                    object? ready = ((IJavaScriptExecutor)d).ExecuteScript(
                        "return !!window.jQuery && !!document.getElementById('btnLogin') " +
                        "&& !!((jQuery._data(document.getElementById('btnLogin'), 'events') || {}).click);");
                    // Anything other than a JavaScript true counts as not ready, so the wait keeps
                    // polling.
                    return ready is bool b && b;
                });
            }
            catch (WebDriverTimeoutException)
            {
                _logger.LogWarning("لم يُرصد معالج jQuery على زر الدخول خلال 15 ثانية - سيتم الدخول مباشرة عبر خدمة DoLogin");
                return false;
            }
        }

        // يعيد رسالة الفشل، أو null عند النجاح (ويكون المتصفح قد انتقل إلى العنوان التالي)
        private string? LoginViaService(IWebDriver driver, string username, string password)
        {
            // Raises the async-script limit to 40 seconds so a slow login service can answer
            // before ExecuteAsyncScript gives up.
            driver.Manage().Timeouts().AsynchronousJavaScript = TimeSpan.FromSeconds(40);

            // استدعاء خدمة LoginWs.asmx/DoLogin من داخل الصفحة (نفس الأصل = نفس ملفات الارتباط)
            // ثم الانتقال إلى NextURL المرجَع.
            var script =
                "var done = arguments[arguments.length - 1];" +
                "fetch('WebServices/LoginWs.asmx/DoLogin', {" +
                "  method: 'POST'," +
                "  credentials: 'same-origin'," +
                "  headers: { 'Content-Type': 'application/json; charset=utf-8' }," +
                "  body: JSON.stringify({ loginRq: { UserName: arguments[0], Password: arguments[1] } })" +
                "})" +
                ".then(function (r) { return r.text().then(function (t) { done({ status: r.status, body: t }); }); })" +
                ".catch(function (e) { done({ status: 0, body: String(e) }); });";

            // Selenium passes the callback as the last script argument; the script calls it with a
            // status and body object, which arrives here as a dictionary. A network failure yields
            // status 0 and the error text as the body.
            var result = ((IJavaScriptExecutor)driver).ExecuteAsyncScript(script, username, password) as
                System.Collections.Generic.IDictionary<string, object>;

            // JavaScript numbers come back as long values, so Convert.ToInt32 is used instead of a
            // cast.
            int status = Convert.ToInt32(result?["status"] ?? 0);
            string body = result?["body"]?.ToString() ?? string.Empty;

            // Any non-200 status, including the 0 from a fetch failure, falls back to clicking the
            // real button, and the page is left for WaitForLoginOutcome to judge.
            if (status != 200)
            {
                _logger.LogWarning("فشل طلب DoLogin المباشر (HTTP {Status}) - نحاول الضغط على الزر", status);
                driver.FindElement(By.Name("btnLogin")).Click();
                return null; // WaitForLoginOutcome سيكتشف الفشل من الصفحة
            }

            // Both Parse and GetProperty("d") throw if the body is not the expected wrapped
            // object; that exception propagates to the caller's general catch.
            using var doc = JsonDocument.Parse(body);
            var inner = doc.RootElement.GetProperty("d"); // ASMX يُغلّف النتيجة تحت "d"
            string? doResult = inner.TryGetProperty("Result", out var rs) ? rs.GetString() : null;
            string? nextUrl = inner.TryGetProperty("NextURL", out var nu) ? nu.GetString() : null;
            string? doError = inner.TryGetProperty("ErrorMsg", out var em) ? em.GetString() : null;

            // The comparison ignores case, so "ok" is also accepted; a missing Result property
            // counts as a refusal.
            if (!string.Equals(doResult, "OK", StringComparison.OrdinalIgnoreCase))
            {
                return $"رفضت Valridex الدخول: {(string.IsNullOrWhiteSpace(doError) ? "بدون سبب" : doError.Trim())}";
            }

            // NextURL فارغ = الحساب يتطلب رمز تحقق (OTP)
            if (string.IsNullOrWhiteSpace(nextUrl))
            {
                return "الحساب يطلب رمز تحقق (OTP / مصادقة ثنائية) عند الدخول، ولا يمكن للبرنامج إدخاله تلقائياً. يلزم إلغاء المصادقة الثنائية لهذا الحساب من Valridex أو استخدام حساب مخصّص للقراءة بدونها.";
            }

            _logger.LogInformation("تم الدخول عبر خدمة DoLogin مباشرة - الانتقال إلى {Url}", nextUrl);
            // Resolves NextURL against the current page, so a relative value such as "Main.aspx"
            // on ".../Agent/login.aspx" becomes ".../Agent/Main.aspx", while an absolute URL is
            // used as is.
            driver.Navigate().GoToUrl(new Uri(new Uri(driver.Url), nextUrl)); // الرابط قد يكون نسبياً
            return null;
        }

        /// <summary>
        /// Polls for up to 45 seconds until one outcome appears, checked in this order: the visible
        /// quick-entry tab (success), an otp element, then non-empty lblError text. Success returns
        /// null, and each other outcome returns a message. If nothing appears, the WebDriverWait
        /// timeout propagates to the caller's timeout handling.
        /// </summary>
        private static string? WaitForLoginOutcome(IWebDriver driver)
        {
            var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(45));
            string? outcome = wait.Until<string?>(d =>
            {
                try
                {
                    if (d.FindElements(By.Id("ui-id-2")).Any(e => e.Displayed))
                        return "OK";

                    if (d.FindElements(By.Id("otp")).Count > 0)
                        return "الحساب يطلب رمز تحقق (OTP / مصادقة ثنائية) عند الدخول، ولا يمكن للبرنامج إدخاله تلقائياً. يلزم إلغاء المصادقة الثنائية لهذا الحساب من Valridex أو استخدام حساب مخصّص للقراءة بدونها.";

                    string? errorText = d.FindElements(By.Id("lblError")).FirstOrDefault()?.Text;
                    if (!string.IsNullOrWhiteSpace(errorText))
                        return $"رفضت Valridex الدخول: {errorText.Trim()}";

                    // Returning null tells WebDriverWait to poll again.
                    return null;
                }
                catch (UnhandledAlertException ex)
                {
                    // رسالة alert نصية في الصفحة
                    // Chrome's default prompt handling has already dismissed the alert when this
                    // is raised, so its text is read from the exception.
                    return $"رفضت صفحة الدخول البيانات: {ex.AlertText}";
                }
                catch (StaleElementReferenceException)
                {
                    return null; // الصفحة تُعاد تحميلها - استمر في الانتظار
                }
            });
            // "OK" serves only as a non-null value that stops the wait, and it is mapped back to
            // null for the caller.
            return outcome == "OK" ? null : outcome;
        }

        // لقطة لما تعرضه الصفحة عند الفشل - يكشف لماذا لم يكتمل الدخول
        private string DescribeFailure(ChromeDriver driver, ValridexSign account, string step)
        {
            // Every failure path calls this before quitting, so its output is the last look at the
            // page.
            if (driver == null) return string.Empty;
            try
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "diagnostics");
                Directory.CreateDirectory(dir);
                // احذف اللقطات الأقدم من أسبوع
                foreach (var old in Directory.GetFiles(dir).Where(f => File.GetCreationTime(f) < DateTime.Now.AddDays(-7)))
                    File.Delete(old);

                // The timestamp plus the account id makes each failure's .png and .html pair
                // distinct unless the same account fails twice within one second.
                string basePath = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-account{account.Id}");
                driver.GetScreenshot().SaveAsFile(basePath + ".png");
                File.WriteAllText(basePath + ".html", driver.PageSource);

                // عيّنة من نص الصفحة الحالية لتشخيص سريع بدون فتح ملف الصورة
                string bodyText = driver.FindElements(By.TagName("body")).FirstOrDefault()?.Text ?? string.Empty;
                // Collapses all whitespace runs to single spaces and keeps at most 300 characters,
                // so the sample fits on one log line.
                bodyText = Regex.Replace(bodyText, @"\s+", " ").Trim();
                if (bodyText.Length > 300) bodyText = bodyText.Substring(0, 300) + "…";

                // The login field still being present means the sign-in never left the login page,
                // which selects the credential-focused message below.
                bool stillOnLogin = driver.FindElements(By.Id("txtSineCode")).Count > 0;

                _logger.LogWarning("تشخيص فشل الدخول لحساب {Id}: الخطوة = {Step}، الرابط الحالي = {Url}، عنوان الصفحة = {Title}، ما زالت صفحة الدخول ظاهرة = {StillOnLogin}، نص الصفحة = {Text}، الملفات = {Files}",
                    account.Id, step, driver.Url, driver.Title, stillOnLogin, bodyText, basePath + ".png/.html");

                return stillOnLogin
                    ? $"لم يتم الدخول - ما زالت صفحة الدخول ظاهرة (تحقق من كلمة المرور أو أن الحساب غير مفتوح من جهاز آخر). نص الصفحة: {bodyText}"
                    : $"الصفحة الحالية: {driver.Title} ({driver.Url}). لقطة الشاشة في مجلد diagnostics.";
            }
            catch (Exception ex)
            {
                // Any failure while collecting diagnostics is logged and turned into an empty
                // detail, so the caller still quits the driver and returns its result.
                _logger.LogWarning(ex, "تعذّر حفظ ملفات تشخيص فشل الدخول لحساب {Id}", account.Id);
                return string.Empty;
            }
        }

        // =========================================================================
        // فتح PNR واحد في المتصفح المفتوح واستخراج رمز العميل (ClientId):
        //  1. فتح الصفحة الرئيسية
        //  2. كتابة رقم الـ PNR في الحقل ContentPlaceHolder1_ContentPlaceHolder1_tbRLOC
        //  3. الضغط على الزر OpenButton
        //  4. قراءة كل صفوف جدول ctl00_tblPNRDisplayContacts واستخراج الرمز منها
        // =========================================================================
        public async Task<PnrClientIdResult> GetClientIdForPnrAsync(IValridexSession session, string homeUrl, string pnr, CancellationToken ct)
        {
            // Only a session produced by a successful login works here; any other implementation,
            // or null, throws before any browser work starts.
            var driver = (session as ValridexSeleniumSession)?.Driver
                ?? throw new ArgumentException("جلسة غير صالحة", nameof(session));
            var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(20));

            return await Task.Run(() =>
            {
                try
                {
                    // Each call returns to the home page first, so lookups do not depend on where
                    // the previous PNR left the browser.
                    driver.Navigate().GoToUrl(homeUrl);
                    Thread.Sleep(TimeSpan.FromSeconds(2));

                    // 1. تبويب البحث برقم الحجز
                    wait.Until(ElementToBeClickable(By.XPath("//*[@id=\"ui-id-1\"]"))).Click();

                    // 2+3. كتابة PNR وفتحه
                    var pnrInput = wait.Until(ElementExists(By.Id("ContentPlaceHolder1_ContentPlaceHolder1_tbRLOC")));
                    // Clearing first stops the new PNR from being appended to text left in the
                    // field.
                    pnrInput.Clear();
                    pnrInput.SendKeys(pnr);
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                    // Uses a direct FindElement with no wait; if the button is missing, the
                    // general catch reports the PNR as failed.
                    driver.FindElement(By.Id("OpenButton")).Click();

                    // انتظار تحميل الـ PNR
                    Thread.Sleep(TimeSpan.FromSeconds(6));

                    // 4. قراءة كل صفوف جدول جهات الاتصال
                    var contactRows = driver.FindElements(By.XPath("//*[@id=\"ctl00_tblPNRDisplayContacts\"]/tbody/tr"))
                        .Select(r => r.Text)
                        .ToList();

                    // A missing code yields success with a null id, which differs from the failure
                    // result below.
                    string? clientId = ExtractClientId(pnr, contactRows);

                    return new PnrClientIdResult(true, clientId);
                }
                catch (Exception ex)
                {
                    // Any exception, including timeouts and a browser that has closed, gives a
                    // false result and no id, so the caller can retry this PNR later.
                    _logger.LogWarning(ex, "تعذّر فتح الـ PNR {Pnr} لاستخراج ClientId - سيُعاد المحاولة في الدورة القادمة", pnr);
                    return new PnrClientIdResult(false, null);
                }
            }, ct);
        }

        // ---- منطق استخراج ClientId من صفوف جهات الاتصال ------------------------
        // الرمز هو الأرقام التالية للعلامة المعرّفة في الإعدادات (ClientIdMarker).
        //  • الأولوية لآخر تطابق في سطور ADDRESS2 / ADDRESS3.
        //  • وإلا آخر تطابق في كل سطور جهات الاتصال.
        // تشخيص: إذا وُجد أكثر من رمز في الـ PNR نسجّل سطور جهات الاتصال للتحقق.
        private string? ExtractClientId(string pnr, IReadOnlyList<string> contactRows)
        {
            // Matches the configured marker as literal text, then optional colons, hyphens or
            // whitespace, then captures the digits. For example, with marker "CID", both "CID:
            // 1234" and "cid-1234" capture "1234".
            var markerRegex = new Regex(Regex.Escape(_options.ClientIdMarker) + @"[:\-\s]*?(\d+)",
                RegexOptions.IgnoreCase);

            // Returns the digits of the last match across the given rows in order, or null when
            // none match, which lets the ?? below fall through.
            var lastMarkerMatch = (IEnumerable<string> lines) => lines
                .SelectMany(l => markerRegex.Matches(l))
                .Select(m => m.Groups[1].Value)
                .LastOrDefault();

            // Address 2 and 3 rows take priority. With rows "ADDRESS2 CID 11", "ADDRESS3 CID 22"
            // and "PHONE CID 33", the result is "22"; if no address row held a match, it would be
            // "33".
            string? clientId =
                lastMarkerMatch(contactRows.Where(r => AddressLine23.IsMatch(r))) ??
                lastMarkerMatch(contactRows);

            // Counts matches across every row, address or not, so the diagnostic log fires
            // whenever more than one code was seen, even if they are equal.
            int totalMatches = contactRows.Sum(r => markerRegex.Matches(r).Count);
            if (totalMatches > 1)
            {
                _logger.LogInformation("[تشخيص RIZFT] PNR {Pnr}: {Count} رموز، سطور Address2/3 = {AddrCount} → ClientId = {ClientId}. سطور جهات الاتصال: {Rows}",
                    pnr,
                    totalMatches,
                    contactRows.Count(r => AddressLine23.IsMatch(r)),
                    clientId,
                    string.Join(" || ", contactRows));
            }

            return clientId;
        }

        // ---- ChromeDriver مع Selenium Manager كبديل تلقائي ------------------------
        // إذا تعذّر تشغيل chromedriver من المسار المحدد (مثلاً إصدار لا يوافق Chrome الحالي)
        // نستخدم سائقاً مطابقاً يوفّره Selenium Manager تلقائياً.
        private ChromeDriver CreateDriver(ChromeOptions chromeOptions)
        {
            // A configured path is tried first; a blank or missing path goes straight to the
            // default constructor.
            if (!string.IsNullOrWhiteSpace(_options.ChromeDriverPath))
            {
                try
                {
                    return new ChromeDriver(_options.ChromeDriverPath, chromeOptions);
                }
                catch (Exception ex) when (ex is WebDriverException or InvalidOperationException)
                {
                    _logger.LogWarning("تعذّر تشغيل chromedriver من المسار المحدد {Path} ({Message}) - سيتم استخدام Selenium Manager لتنزيل السائق المطابق تلقائياً",
                        _options.ChromeDriverPath, ex.Message.Split('\n')[0]);
                }
            }

            // Without a driver path, Selenium locates or downloads a matching chromedriver through
            // Selenium Manager.
            return new ChromeDriver(chromeOptions);
        }

        // ---- شروط الانتظار لـ WebDriverWait -----------------
        private static Func<IWebDriver, IWebElement> ElementExists(By locator) =>
            driver => driver.FindElements(locator).FirstOrDefault()!;

        /// <summary>
        /// The element must be both displayed and enabled; a hidden or disabled match counts as
        /// absent.
        /// </summary>
        private static Func<IWebDriver, IWebElement> ElementToBeClickable(By locator) =>
            driver =>
            {
                try
                {
                    var element = driver.FindElements(locator).FirstOrDefault();
                    return element is { Displayed: true, Enabled: true } ? element : null!;
                }
                catch (StaleElementReferenceException)
                {
                    // The element was replaced during a page update; returning null makes the wait
                    // look it up again.
                    return null!;
                }
            };

        /// <summary>
        /// Turns a login URL into its folder. For example, ".../vars/Agent/Login.aspx" becomes
        /// ".../vars/Agent/login.aspx", then loses the file name to give ".../vars/Agent/", then
        /// becomes ".../VARS/Agent/". All replacements are case-sensitive, so other spellings pass
        /// through unchanged.
        /// </summary>
        private static string BuildBaseUrl(string loginUrl)
        {
            string replaced = loginUrl.Replace("Login.aspx", "login.aspx", StringComparison.Ordinal);
            // loginbs.aspx is checked first, because removing "login.aspx" from "loginbs.aspx"
            // would find no match and leave the file name in place.
            string baseUrl = replaced.Contains("loginbs.aspx")
                ? replaced.Replace("loginbs.aspx", string.Empty)
                : replaced.Replace("login.aspx", string.Empty);
            return baseUrl.Replace("vars/Agent/", "VARS/Agent/");
        }

        private static string ExtractSessionId(string currentUrl, string baseUrl)
        {
            // Both candidate markers have the same length, and the search below ignores case, so
            // either choice finds the same position.
            string marker = currentUrl.Contains("VarsSessionID=", StringComparison.OrdinalIgnoreCase)
                ? "VarsSessionID="
                : "VARSSessionID=";

            int start = currentUrl.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                throw new InvalidOperationException("تعذّر استخراج رقم الجلسة من رابط Valridex");

            // Takes the text after the marker up to the next '&', or to the end. For example,
            // "...?VarsSessionID=ABC&x=1" yields "ABC".
            string afterMarker = currentUrl[(start + marker.Length)..];
            int end = afterMarker.IndexOf('&');
            return end < 0 ? afterMarker : afterMarker[..end];
        }

        // كلمة المرور مخزّنة كنص Base64 (UTF-8)
        private static string DecryptPassword(string encrypted)
        {
            // Decodes Base64 and reads the bytes as UTF-8; malformed input throws a
            // FormatException.
            byte[] bytes = Convert.FromBase64String(encrypted);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}
