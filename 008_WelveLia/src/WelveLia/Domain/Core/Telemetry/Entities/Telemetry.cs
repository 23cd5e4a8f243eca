/*
 * Mutable counter for a named action, with the time it was last modified.
 */
namespace WelveLia.Domain.Core.Telemetry.Entities;

public class Telemetry {


    public int Id { get; set; }

    public string ActionName { get; set; }

    public int Count { get; set; }

    public DateTime DateModified { get; set; }
}
