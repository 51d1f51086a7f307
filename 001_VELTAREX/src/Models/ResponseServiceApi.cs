/*
 * Wraps an untyped result object together with the HTTP status code.
 */
using System.Net;

namespace VELTAREX.Models
{
    public class ResponseServiceApi
    {
        public object Data { get; set; }

        public HttpStatusCode StatusCode { get; set; }
    }
}
