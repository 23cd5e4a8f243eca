using System.ComponentModel.DataAnnotations;

namespace WelveLia.InputModels.TaskRecorder;

public class CheckProjectNameUniqueRequest
{
    /// <summary>
    /// Id проекта, который нужно исключить из проверки.
    /// Нужен при редактировании проекта (проект сравнивается с самим собой и нужно его исключить).
    /// </summary>
    public Guid? ProjectId { get; set; }

    /// <summary>
    /// Required already rejects null, empty and whitespace-only names, and MinLength(1) also
    /// rejects an empty one.
    /// </summary>
    [Required]
    [MinLength(1)]
    public required string ProjectName { get; set; }
}
