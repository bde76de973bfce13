/*
 * Declares a callback taking a status string and a flag defaulting to false.
 */
namespace Creative.MinecraftScan 
{
    public delegate void StatusUpdateHandler(string status, bool showInDialog = false);
}
