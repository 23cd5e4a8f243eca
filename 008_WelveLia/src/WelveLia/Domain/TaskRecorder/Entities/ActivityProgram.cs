/*
 * Pairs a department with a program name, compared by value.
 */
namespace WelveLia.Domain.TaskRecorder.Entities;

public record ActivityProgram(string Department, string Name);
