/*
 * Outcome of a hook check: Allowed and Warn let the action proceed, with Warn adding a message,
 * while Deny blocks it with a reason.
 */
namespace AcademicPaperAssistant.Models
{
    public class HookResult
    {
        public bool Denied { get; set; }
        public string? Message { get; set; }

        public static HookResult Allowed => new() { Denied = false };
        public static HookResult Deny(string msg) => new() { Denied = true, Message = msg };
        public static HookResult Warn(string msg) => new() { Denied = false, Message = msg };
    }
}
