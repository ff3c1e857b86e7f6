/*
 * Holds the HTTP status codes and the default crash service address used by the monitor.
 */
namespace Monitor.Models.Constants;
public class ServiceConstant
{
    public const int SuccessCode = 200;

    public const int AuthenticationFailed = 401;

    public const int NotPermissions = 403;

    public const string Url = "https://api.crashreports.example";
}
