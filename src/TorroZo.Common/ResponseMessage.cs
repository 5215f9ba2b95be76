namespace TorroZo.Common;

// An answer wrapping its data: how a collection is stored as one search-index document.
public class ResponseMessage
{
    public ResponseMessage()
    {
    }

    public ResponseMessage(object data, string message, bool success, params string[] dataProperties)
    {
        Data = data;
        Message = message;
        Success = success;
        DataProperties = dataProperties;
    }

    public object Data { get; set; }
    public string Message { get; set; }
    public bool Success { get; set; }
    public string[] DataProperties { get; set; }
}
