// Plain stand-in for the platform's business transaction context: it carries the caller's
// application, session and process to the services, and the in-process stand-ins need none of it.
using System;

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public enum ApplicationNamesEnum
    {
        Community
    }

    public class ApplicationInfo
    {
        public ApplicationNamesEnum ClientApplicationName { get; set; }
        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
        public string CultureCode { get; set; }
    }

    public class ProcessInfo
    {
    }

    public class BusinessTransaction : IDisposable
    {
        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
        {
        }

        public void Dispose()
        {
        }
    }
}
