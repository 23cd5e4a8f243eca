/*
 * Describes a data set's name, description, order, flags and tag ids as a client sends them.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet;

public class DataSetModelRequest
{
    public Guid? Id { get; set; }
    public string Description { get; set; }

    public int? DisplayOrder { get; set; }

    public bool IsAdditionalTable { get; set; }

    private string _name;

    [Required(ErrorMessage = "Имя набора данных обязательно.")]
    [StringLength(100, MinimumLength = 3, ErrorMessage = "Имя набора данных должно содержать от 3 до 100 символов.")]
    public string Name
    {
        get => _name;
        // Trimmed before validation, so surrounding spaces do not count toward the 3 to 100
        // character limit.
        set => _name = value?.Trim();
    }

    public bool IsTemplateTable { get; set; }

    public bool IsBusinessRoleRelatedTable { get; set; }

    public List<int> TagIds { get; set; } = [];

}
