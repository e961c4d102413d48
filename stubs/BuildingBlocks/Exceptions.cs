// Stand-in for the maker's private framework BuildingBlocks.Exceptions: the exceptions src/ throws and their details.
using System.Net;

namespace BuildingBlocks.Exceptions
{
    public class CustomException : Exception
    {
        public CustomException(string message, HttpStatusCode statusCode = HttpStatusCode.BadRequest, int? code = null) : base(message)
        {
            StatusCode = statusCode;
            Code = code;
        }

        public HttpStatusCode StatusCode { get; }
        public int? Code { get; }
        public IDictionary<string, string[]> Errors { get; set; }
    }

    public class ValidationException : CustomException
    {
        public ValidationException(string message, int? statusCode = 400, int? code = null)
            : base(message, (HttpStatusCode)(statusCode ?? 400), code) { }
    }

    public class NotFoundException : CustomException
    {
        public NotFoundException(string message, int statusCode = 404) : base(message, (HttpStatusCode)statusCode) { }
    }

    public class ConflictException : CustomException
    {
        public ConflictException(string message) : base(message, HttpStatusCode.Conflict) { }
    }

    public class ServiceDomainException : CustomException
    {
        public ServiceDomainException(string message) : base(message, HttpStatusCode.BadRequest) { }
    }

    public class InternalServerException : CustomException
    {
        public InternalServerException(string message) : base(message, HttpStatusCode.InternalServerError) { }
    }

    public class ExceptionDetails
    {
        public int StatusCode { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public object Errors { get; set; }
    }

    public static class Extensions
    {
        public static ExceptionDetails GetExceptionDetails(this Exception ex)
        {
            switch (ex)
            {
                case CustomException custom:
                    return new ExceptionDetails
                    {
                        StatusCode = (int)custom.StatusCode,
                        Title = custom.GetType().Name,
                        Detail = custom.Message ?? "",
                        Errors = custom.Errors
                    };
                case FluentValidation.ValidationException fv:
                    return new ExceptionDetails
                    {
                        StatusCode = 400,
                        Title = nameof(ValidationException),
                        Detail = fv.Message ?? "",
                        Errors = fv.Errors.ByProperty()
                    };
                default:
                    return new ExceptionDetails { StatusCode = 500, Title = ex.GetType().Name, Detail = ex.Message ?? "" };
            }
        }

        /// <summary>FluentValidation failures as error messages by property name.</summary>
        public static Dictionary<string, string[]> ByProperty(this IEnumerable<FluentValidation.Results.ValidationFailure> failures)
            => failures.GroupBy(e => e.PropertyName ?? "").ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).ToArray());
    }

    public static class CommonConstants
    {
        public const int StatusCode_200 = 200;
        public const int StatusCode_400 = 400;
    }

    public static class GlobalSetting
    {
        public static string TenantId { get; set; }
    }
}

namespace BuildingBlocks.Exceptions.Exceptions
{
    public interface IBaseMessageResult
    {
        object Error { get; }
    }
}
