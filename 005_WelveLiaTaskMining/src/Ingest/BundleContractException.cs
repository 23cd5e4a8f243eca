/*
 * Signals that a bundle on disk breaks its expected file layout or row counts.
 */
namespace WelveLia.TaskMining.Ingest;

public class BundleContractException(string message) : Exception(message);
