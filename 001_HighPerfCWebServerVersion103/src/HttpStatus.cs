namespace NorvaVio.Server
{
    /// <summary>
    /// Some members exceed three digits, so casting a member to int does not always give a valid
    /// HTTP status code.
    /// </summary>
    public enum HttpStatus
    {
        OK = 200,
        NoContent = 204,
        PartialContent = 206,
        MovedPermanently = 1301,
        NotModified = 1304,
        Unauthorized = 401,
        UnauthorizedStillRespond = 1401, // Same as Unauthorized but use different configured output
        Forbidden = 403,
        ForbiddenStillRespond = 1403, // Same as Forbidden but use different configured output
        NotFound = 404,
        NotFoundStillRespond = 1404, // Same as NotFound but use different configured output
        InternalError = 500,
        InternalErrorStillRespond = 1500, // Same as InternalError but use different configured output
    }
}
