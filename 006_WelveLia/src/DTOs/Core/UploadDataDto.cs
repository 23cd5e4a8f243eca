/*
 * Bundles uploaded content as raw bytes with its type and name.
 */
namespace WelveLia.DTOs.Core;
public record UploadDataDto(byte[] Data, string Type, string Name);
