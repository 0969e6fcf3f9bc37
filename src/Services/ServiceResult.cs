/*
 * Carries a success flag, a message, an optional payload and an optional exception. Ok and Fail
 * set Success and leave the other side's fields unset.
 */
namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 通用服务调用结果
    /// </summary>
    public class ServiceResult
    {
        public bool Success { get; set; }

        public object? Data { get; set; }

        public Exception? Exception { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null; Ok supplies a default message, while Fail
        /// requires one.
        /// </summary>
        public string Message { get; set; } = "";

        public static ServiceResult Ok(string message = "操作成功", object? data = null)
        {
            return new ServiceResult { Success = true, Message = message, Data = data };
        }

        public static ServiceResult Fail(string message, Exception? ex = null)
        {
            return new ServiceResult { Success = false, Message = message, Exception = ex };
        }
    }
}
