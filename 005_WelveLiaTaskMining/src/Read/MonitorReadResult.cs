using WelveLia.TaskMining.Read.Dtos;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using System.Collections.Generic;

namespace WelveLia.TaskMining.Read
{
    /// <summary>
    /// Read-Ergebnis-Form für die Monitor-Stammdaten.
    /// </summary>
    public record MonitorReadResult(
        IReadOnlyList<WelveLia.TaskMining.Read.Dtos.MonitorListItemDto> Monitors,
        IReadOnlyDictionary<int, IReadOnlyList<int>> LogIdsByRecorder);
}
