/*
 * Relationship payload naming parent and child datasets by Guid, with the type given as a string
 * that must match OneToOne, OneToMany or ManyToMany exactly.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Create;
public class DataSetRelationshipCreateModelRequest
{
    /// <summary>
    /// A non-nullable Guid is never null, so Required does not reject Guid.Empty.
    /// </summary>
    [Required(ErrorMessage = "Идентификатор родительского DataSet обязателен.")]
    public Guid ParentDataSetId { get; set; }

    [Required(ErrorMessage = "Идентификатор дочернего DataSet обязателен.")]
    public Guid ChildDataSetId { get; set; }

    [Required(ErrorMessage = "Тип отношения обязателен.")]
    [RegularExpression("^(OneToOne|OneToMany|ManyToMany)$", ErrorMessage = "Неверный формат типа отношения.")]
    public string RelationshipType { get; set; }
}
