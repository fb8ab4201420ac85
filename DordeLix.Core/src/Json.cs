/*
 * Shared serializer settings: web defaults (camelCase, case-insensitive names) with indented
 * output.
 */
using System.Text.Json;
namespace DordeLix.Core;
/// <summary>Shared JSON serializer options.</summary>
public static class Json
{
 public static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web){WriteIndented=true};
}
