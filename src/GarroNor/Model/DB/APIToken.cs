/*
 * A stored API token: key, auth token, creation and expiry times, host name, status flag and
 * transaction id.
 */
using System;

public class APIToken
{
    public int Id { get; set; }

    public string Key { get; set; }

    public string AuthToken { get; set; }

    public DateTime Date_Create { get; set; }

    public DateTime Date_Expire { get; set; }

    public string HostName { get; set; }

    public bool Status { get; set; }

    public string TransId { get; set; }
}
