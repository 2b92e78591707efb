using System;
using VelvoBex.Services;

namespace VelvoBex.Commons
{
    /// <summary>
    /// The program's own failure codes; none clashes with an HTTP or a server code.
    /// </summary>
    public enum ErrorCode
    {
        DEF_PASSWORD = 3001,
        USB_NOT_FOUND1 = 3002,
        USB_GT2 = 3003
    }

    public enum ServerProgressErrorCode
    {
        PARSE_USER_EXCEPTION = 3101,
        INIT_SERVICE_EXCEPTION = 3102
    }

    /// <summary>
    /// Failures in talking to the server: the sign-in's own, and the codes that ServerRequest
    /// gives in place of the server's (600 before sign-in, 610 with no reply, 611 when the
    /// reply's code can't be read).
    /// </summary>
    public enum ServerError
    {
        HW_LOGIN_TimeOut = 3201,
        NOT_SIGNED_IN = 600,
        SERVER_UNREACHABLE = 610,
        SERVER_CODE_UNREADABLE = 611
    }

    public static class ErrorConstants
    {
        /// <summary>
        /// The server's text for the code, else the language file's text for the program's own
        /// codes, else the message.
        /// </summary>
        public static string GetServerErrorText(int code, string message)
        {
            var text = ServicesHolder.LanguageService?.GetCodeLangMsg(code);
            if (text != null)
            {
                return text;
            }
            foreach (var codes in new[] { typeof(ErrorCode), typeof(ServerProgressErrorCode), typeof(ServerError) })
            {
                if (Enum.IsDefined(codes, code))
                {
                    return ConfigManager.Current.GetLanguageXMLValue(Enum.GetName(codes, code)) ?? message;
                }
            }
            return message;
        }
    }
}
