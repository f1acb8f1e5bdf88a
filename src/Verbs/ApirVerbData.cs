/*
 * Shapes of the relay hub's JSON replies: ApirVerbs reads result on success and error.message on
 * failure.
 */
using Newtonsoft.Json;

using System.Net.Http;
using System.Web;
using System.Net.Http.Headers;


namespace SolleTo.Verbs
{
  public class Error
  {
    public int code;
    public string message;

    public Error() { }
  }
  public class Response
  {
    public bool success;
    public string result;

    public Error error;

    public bool unAuthorizedRequest;

    public Response() { }
  }

}
