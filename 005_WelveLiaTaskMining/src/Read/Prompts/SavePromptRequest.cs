/*
 * Request body that holds only the prompt text to save and no key.
 */
namespace WelveLia.TaskMining.Read.Prompts;

public record SavePromptRequest(string Text);
