/*
 * Enables Swagger for the Web API as a single v2 API with basic authentication and XML comments,
 * and serves the UI with a script embedded in the host assembly.
 */
using System.Web.Http;

using SolleTo.Host;

using Swashbuckle.Application;

namespace SolleTo
{
  public class SwaggerConfig
  {
    public static void Register(HttpConfiguration config)
    {
      config
      .EnableSwagger(c =>
      {
        c.SingleApiVersion("v2", "relayhub.example ");

        c.BasicAuth("basic")
                  .Description("Basic HTTP Authentication");

        c.IncludeXmlComments("cs\\xmlComments.xml");

      })
      .EnableSwaggerUi(c =>
      {
        c.InjectJavaScript(typeof(Host.SolleTo).Assembly, "SolleTo.swaGUI.js");
        c.DisableValidator();
      });
    }
  }
}
