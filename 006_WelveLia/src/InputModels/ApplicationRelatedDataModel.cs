/*
 * Binds an application id to its data source and data set ids, using snake_case JSON names.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace WelveLia.InputModels;

public class ApplicationRelatedDataModel
{
	[Required]
	[JsonPropertyName("application_id")]
	public int ApplicationId { get; set; }

	/// <summary>
	/// Required only rules out a missing array; an empty array still passes.
	/// </summary>
	[Required]
	[JsonPropertyName("data_sources")]
	public int[] DataSources { get; set; }

	[Required]
	[JsonPropertyName("data_sets")]
	public int[] DataSets { get; set; }
}
