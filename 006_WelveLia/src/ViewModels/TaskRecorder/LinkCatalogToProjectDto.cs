/*
 * Record carrying two nullable Guids, a catalog id and a field id.
 */
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskMining.Enums;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.ViewModels.TaskRecorder;

public record LinkCatalogToProjectDto(Guid? CatalogId, Guid? FieldId);
