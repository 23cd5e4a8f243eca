/*
 * Compiles natural-language text into a DirectiveCompilationResult that is scoped to one business
 * process id.
 */
namespace WelveLia.AI.Services.Discovery.Directives;

public interface IDirectiveCompiler
{
    Task<DirectiveCompilationResult> CompileAsync(
        string naturalLanguage,
        Guid businessProcessId,
        CancellationToken cancellationToken);
}
