-- C# scripts in FXServer have no HTTP call. rf-license.net.dll hands each licensing request to this
-- script as JSON ({ Id, Url, Method, Body, Headers }) and waits for the answer with the same Id.
AddEventHandler('rf-license:http:request', function(requestJson)
    local request = json.decode(requestJson)
    PerformHttpRequest(request.Url, function(statusCode, body, _, errorData)
        TriggerEvent('rf-license:http:response', json.encode({
            Id = request.Id,
            StatusCode = statusCode,
            Body = body or '',
            Error = errorData or ''
        }))
    end, request.Method, request.Body, request.Headers)
end)
