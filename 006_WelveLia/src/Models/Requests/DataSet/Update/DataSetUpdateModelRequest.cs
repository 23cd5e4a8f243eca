/*
 * Describes one edit to a data set: optional new name and description, fields to add, fields to
 * remove by id, fields to update, and tag ids. GetResourceId exposes the data set id as a string
 * for IResourceRequest.
 */
using Microsoft.AspNetCore.Http;
using WelveLia.Domain.Common.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Update;

public class DataSetUpdateModelRequest : IResourceRequest
{
    [Required(ErrorMessage = "Идентификатор DataSet обязателен.")]
    public Guid DataSetId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }
    public string GetResourceId()
    {
        return DataSetId.ToString();
    }

    /// <summary>
    /// These lists default to empty, so Required fails only when a client sends null explicitly.
    /// </summary>
    [Required(ErrorMessage = "Список добавляемых полей обязателен.")]
    public List<DataSetFieldModelRequest> FieldsToAdd { get; set; } = [];

    [Required(ErrorMessage = "Список удаляемых полей обязателен.")]
    public List<Guid> FieldsToRemove { get; set; } = [];

    [Required(ErrorMessage = "Список обновляемых полей обязателен.")]
    public List<DataSetFieldModelRequest> FieldsToUpdate { get; set; } = [];

    public IEnumerable<int> TagIds { get; set; } = new List<int>();
    
}
