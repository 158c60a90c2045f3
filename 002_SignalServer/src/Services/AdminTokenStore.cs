using System.Security.Cryptography;

namespace Signal.Server.Services;

/// <summary>
/// Токены входа администратора. Хранятся в памяти и пропадают при перезапуске
/// сервера; срок жизни ограничен. RevokeAll завершает все выданные сессии.
/// </summary>
public sealed class AdminTokenStore
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

    private record TokenInfo(DateTime ExpiresAt, long Epoch);
    private readonly Dictionary<string, TokenInfo> _tokens = new();
    private readonly object _lock = new();
    private long _epoch;

    public string Issue()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (_lock) _tokens[token] = new TokenInfo(DateTime.UtcNow + Lifetime, _epoch);
        return token;
    }

    public bool Validate(string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        lock (_lock)
        {
            if (!_tokens.TryGetValue(token, out var info)) return false;
            // Сессия отозвана или истекла.
            if (info.Epoch != _epoch || info.ExpiresAt < DateTime.UtcNow)
            {
                _tokens.Remove(token);
                return false;
            }
            return true;
        }
    }

    public void RevokeAll()
    {
        lock (_lock)
        {
            _epoch++;
            _tokens.Clear();
        }
    }
}
