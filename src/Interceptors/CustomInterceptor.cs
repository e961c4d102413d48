using Grpc.Core;
using Grpc.Core.Interceptors;
using Newtonsoft.Json;
using System.Diagnostics;

namespace CustomSharedLib.Interceptors
{
    /// <summary>
    /// Times each unary call and logs it with its request and response, and logs a warning when
    /// the response, read as an ApiResponse, has a Status of 300 or more.
    /// </summary>
    public class CustomLoggingInterceptor : Interceptor
    {
        private readonly ILogger _logger;
        public CustomLoggingInterceptor(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<CustomLoggingInterceptor>();
        }

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
        {
            try
            {
                using Activity activity = new Activity(context.Method).Start();
                var response = await continuation(request, context);
                activity.Stop();

                _logger.LogInformation("Performance Monitor Method {MethodName} took {Elapsed}ms\nrequest:{request}\nresponse:{response}",
                    context.Method,activity.Duration.TotalMilliseconds, request, response);

                if(response is not null)
                {
                    // Reads the response's string form as JSON into ApiResponse. Only Status,
                    // Errors and Data are used; a response of another shape is not read.
                    ApiResponse? r = null;
                    try { r = JsonConvert.DeserializeObject<ApiResponse>(response.ToString()); } catch (JsonException) { }
                    if (r?.Status > 299)
                    {
                        _logger.LogWarning("CustomLoggingInterceptor:\nmsg:{ex}\ndetails:{details}\nrequest:{request}", r.Errors, r.Data, request);
                    }
                }
              
                return response;
            }
            catch (Exception ex) when (ex is not RpcException)
            {
                // An RpcException from the handler leaves as thrown, with its status and trailers.
                // Any other exception is logged with its stack and leaves as an RpcException with
                // StatusCode.Internal and only the original message.
                _logger.LogError(ex, "CustomLoggingInterceptor:\nmethod:{method}\nrequest:{request}", context.Method, request);
                throw new RpcException(new Status(StatusCode.Internal, ex.Message));
            }
        }
    }
    public class ApiResponse
    {
        public int Status { get; set; }
        public string Title { get; set; }
        public Dictionary<string, string> Errors { get; set; }

        public object Data { get; set; }

        public ApiResponse(int status, string title, Dictionary<string, string> errors = null ,object data = null)
        {
            Status = status;
            Title = title;
            // Errors is never null after construction.
            Errors = errors ?? new Dictionary<string, string>();
            Data = data;
        }
    }
}
