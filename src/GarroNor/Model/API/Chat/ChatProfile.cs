/*
 * Chat profile input. Email must be a valid address, name needs at least one character, and
 * teamappid and hostname are required; customerid and mobileno are optional.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Web;


public class ChatProfile
{
    public string customerid { get; set; }

    [EmailAddress]
    [Required]
    public string email { get; set; }

    [MinLength(1)]
    [Required]
    public string name { get; set; }

    public string mobileno { set; get; }

    [Required]
    public string teamappid { get; set; }

    [Required]
    public string hostname { get; set; }

}
