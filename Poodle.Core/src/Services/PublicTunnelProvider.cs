/*
 * Choice of public tunnel service; Cloudflare is the zero default.
 */
namespace Poodle.Core.Services;

public enum PublicTunnelProvider
{
    Cloudflare,
    Ngrok
}
