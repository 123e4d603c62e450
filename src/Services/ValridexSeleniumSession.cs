using OpenQA.Selenium;

namespace RalviBex.Services
{
    /// <summary>Internal wrapper that exposes a Selenium driver as a session and quits it on dispose.</summary>
    internal sealed class ValridexSeleniumSession : IValridexSession
    {
        public IWebDriver Driver { get; }

        public ValridexSeleniumSession(IWebDriver driver)
        {
            Driver = driver;
        }

        /// <summary>
        /// Quit closes the browser and ends the driver process, not just the current window.
        /// </summary>
        public void Dispose() => Driver.Quit();
    }
}
