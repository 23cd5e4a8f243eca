/*
 * Defines a sealed exception type that only passes a message to Exception.
 */
namespace WelveLia.TaskMining.Engine.Apply;

public sealed class ModelIncompatibleException(string message) : Exception(message);
