/*
 * Stands in for the licence server: every request under /license/ is refused with a message, so no
 * licence can ever be made active through it.
 */
using System.Net;
using System.Text.Json;

namespace SelreVia.StandIns;

public static class LicenseStandIn
{
    public static void Handle(HttpListenerContext context)
    {
        StandInServer.Respond(context, 403, JsonSerializer.Serialize(new
        {
            success = false,
            message = "Server lisensi stand-in menolak permintaan: lisensi hanya dapat diaktifkan oleh server lisensi resmi."
        }));
    }
}
