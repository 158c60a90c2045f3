using System.Text;
using System.Text.Json;

namespace Signal.Server.Services;

/// <summary>
/// Хвост, дописываемый к установщику клиента при скачивании: JSON с адресом сервера и ключом
/// установки, затем его длина (4 байта, little-endian) и метка «SGNLCFG1». Установщик читает
/// файл с конца: метка → длина → JSON.
/// </summary>
public static class AgentSetupConfig
{
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("SGNLCFG1");

    public static byte[] Build(string url, string clientKey)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new { serverUrl = url, clientKey });
        return [.. json, .. BitConverter.GetBytes(json.Length), .. Magic];
    }
}
