/*
 * Keeps a table of AI-classified programs and turns chosen entries into working programs.
 * ClassifyProgramsWithAi, queued as a Hangfire background job by EnqueueClassifyPrograms, reads
 * process names from the working-programs repository, sends them to the AI classification service
 * and replaces the whole table with the result. Reads return every stored row as DTOs. The job
 * helpers find or cancel classification jobs by their method name.
 */
using GPT.Core.Models;

using Hangfire;

using Microsoft.EntityFrameworkCore;

using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public class ClassifiedProgramsService(
    PSDatabaseContext db,
    IWorkingProgramsRepository workingProgramsRepository,
    IAiClassificationService aiClassificationService,
    IDarkRecorderService darkRecorderService)
    : IClassifiedProgramsService
{
    public void EnqueueClassifyPrograms()
    {
        // The job is queued against the interface, so Hangfire resolves the service when it runs
        // it rather than reusing this instance.
        BackgroundJob.Enqueue<IClassifiedProgramsService>(x => x.ClassifyProgramsWithAi(CancellationToken.None));
    }

    public async Task ClassifyProgramsWithAi(CancellationToken cancellationToken)
    {
        var programs = await workingProgramsRepository.GetProcessNamesForClassification();
        var aiClassification = await aiClassificationService.ClassifyPrograms(programs, cancellationToken);
        // Each AI result is copied field by field into a new entity; no Id is taken from the DTO.
        var classificationResult = aiClassification
            .Select(dto => new ClassifiedProgram
            {
                Index = dto.Index,
                ProcessName = dto.ProcessName,
                DepartmentId = dto.DepartmentId,
                Department = dto.Department,
                Category = dto.Category,
                Name = dto.Name,
                Description = dto.Description,
                IsProductive = dto.IsProductive,
                ProgramSearchOption = dto.ProgramSearchOption
            })
            .ToList();

        // Old rows are removed in the same SaveChanges as the new rows, so a failed or cancelled AI
        // call leaves them in place.
        db.ClassifiedPrograms.RemoveRange(await db.ClassifiedPrograms.ToListAsync(cancellationToken));

        db.ClassifiedPrograms.AddRange(classificationResult);
        await db.SaveChangesAsync(cancellationToken);
    }

    public Task<List<ClassifiedProgramDto>> GetAllClassifiedProgramsAsync(CancellationToken cancellationToken = default)
    {
        // The projection to DTOs is part of the query, and no filter is applied, so every stored
        // row is returned.
        return db.ClassifiedPrograms
            .Select(r => new ClassifiedProgramDto(
                r.Id,
                r.Index,
                r.ProcessName,
                r.DepartmentId,
                r.Department,
                r.Category,
                r.Name,
                r.Description,
                r.IsProductive,
                r.ProgramSearchOption
            ))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Turns the chosen classified programs into working programs with the search option picked for
    /// each; a program's department is linked when it has one. Unknown ids are skipped.
    /// </summary>
    public async Task AddClassifiedProgramsAsync(AddClassifiedProgramsRequest programsWithSearchOptions, CancellationToken cancellationToken = default)
    {
        var options = programsWithSearchOptions.ProgramsWithSearchOptions;
        var classified = await db.ClassifiedPrograms.Where(p => options.Keys.Contains(p.Id)).ToListAsync(cancellationToken);
        // Empty department ids are dropped and duplicates merged, so one query loads each
        // referenced department once.
        var departmentIds = classified.Select(p => p.DepartmentId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        var departments = await db.WorkingProgramDepartments.Where(d => departmentIds.Contains(d.Id)).ToDictionaryAsync(d => d.Id, cancellationToken);
        // The search option is looked up by the program's id in the request. A department id
        // missing from the database gets a new department built from the classified name, and it
        // is stored in the dictionary. For example, two programs with id "D1" where D1 is absent
        // both link to one new instance, not two.
        var programs = classified.Select(p => new WorkingProgram
        {
            ProcessName = p.ProcessName,
            ProgramSearchOption = options[p.Id],
            Name = p.Name,
            Description = p.Description,
            CreationDate = DateTime.UtcNow,
            Departments = string.IsNullOrEmpty(p.DepartmentId) ? []
                : [departments.TryGetValue(p.DepartmentId, out var d) ? d : departments[p.DepartmentId] = new WorkingProgramDepartment { Id = p.DepartmentId, Name = p.Department }]
        }).ToList();
        // Saving is left to the recorder service; nothing is written to the context here.
        await darkRecorderService.AddWorkingPrograms(programs);
    }

    /// <summary>
    /// Reports whether Hangfire holds any job whose method is ClassifyProgramsWithAi.
    /// </summary>
    public bool HasClassificationJob() =>
        HangfireJobHelper.HasJobs(j => j.Value.Job.Method.Name == nameof(ClassifyProgramsWithAi));

    public bool CancelClassificationJob() =>
        HangfireJobHelper.CancelJobs(j => j.Value.Job.Method.Name == nameof(ClassifyProgramsWithAi)).Success;
}
