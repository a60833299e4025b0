/*
 * Carries one detection outcome: found or not, new or not, and a reason.
 */
namespace ConsentFormAutoCloser
{
    public class DetectionResult
    {
        public bool Detected = false;
        public bool IsNew = false;
        public string Reason = "";
    }
}
