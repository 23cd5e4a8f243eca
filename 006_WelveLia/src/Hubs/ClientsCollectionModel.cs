/*
 * Pairs a connection id with the Sent flag that moves the upload relay forward.
 */
namespace WelveLia.Hubs;

public record ClientsCollectionModel(string Key, bool Sent);
