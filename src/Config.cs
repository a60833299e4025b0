namespace ConsentFormAutoCloser
{
    public class Config
    {
        public int WebDelaySeconds = 60;
        // 0 or less turns the fallback close off.
        public int FallbackTimeoutSeconds = 1800;
        // A placeholder: each site sets its consent server's host name in config.json.
        public string TargetHost = "consent-server.invalid";
        public string TargetIp = "";
        public string ProcessName = "ConsentForm";
        public int CheckIntervalMilliseconds = 1000;
        public int GracefulWaitSeconds = 5;
        // A relative path is anchored to the executable's folder by LoadConfig.
        public string LogFile = "ConsentFormAutoCloser.log";
        public long MaxLogSizeBytes = 5 * 1024 * 1024;
    }
}
