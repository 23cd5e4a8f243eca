/*
 * Bound from the SwaggerSettings configuration section; Enable switches the documentation on or
 * off.
 */
namespace WelveLia.Infrastructure.OpenApi;

public class SwaggerSettings
{
	public bool Enable { get; set; }
	public string Title { get; set; }
	public string Version { get; set; }
	public string Description { get; set; }
	public string RoutePrefix { get; set; }
}
