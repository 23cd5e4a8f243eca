using System;

namespace WelveLia.Application.DTOs.Intelligence
{
    /// <summary>
    /// Proses özeti DTO'su. GPT responder ve frontend display context'leri için
    /// proses adı, durum ve metrik özetini taşır.
    /// </summary>
    public sealed record ProcessSummaryDto
    {
        /// <summary>Proses adı.</summary>
        public required string ProcessName { get; init; }

        /// <summary>İlişkili keşif bağlamı ID'si (opsiyonel).</summary>
        public Guid? DiscoveryContextId { get; init; }

        /// <summary>Toplam vaka sayısı.</summary>
        public int TotalCases { get; init; }

        /// <summary>Toplam farklı aktivite sayısı.</summary>
        public int TotalActivities { get; init; }

        /// <summary>Prosés fitness skoru (0.0 - 1.0). Null ise henüz hesaplanmamış.</summary>
        public double? Fitness { get; init; }

        /// <summary>Son veri güncelleme tarihi.</summary>
        public DateTime? LastSyncAt { get; init; }
    }
}
