/*
 * Data shapes for web API requests and responses. APIResponse and RequestResponse<T> wrap a status
 * code, a description and a payload. ResultsSet pairs that payload with optional paging in
 * PagerInfo. Input models use Required attributes so validation can reject missing fields. The
 * profile-creation types hold success and failure counts plus one Result per customer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using Newtonsoft;
using Newtonsoft.Json;


#region Templates
[Serializable]
public class APIResponse
{
    /// <summary>
    /// These defaults mean a response whose fields are never set reports status "-1", "Invalid
    /// Request" and no payload.
    /// </summary>
    public APIResponse()
    {
        this.statusCode = "-1";
        this.description = "Invalid Request";
        this.response = null;
    }

    [JsonProperty("statusCode")]
    public string statusCode { set; get; }
    public string description { set; get; }
    public Object response { set; get; }
}

/// <summary>
/// Unlike APIResponse, this has no constructor, so statusCode and description start as null.
/// </summary>
public class RequestResponse<T>
{
    [JsonProperty("statusCode")]
    public string statusCode { set; get; }
    public string description { set; get; }
    public T response { set; get; }
}

[Serializable]
public class ErrorInfo
{
    public string code { set; get; }
    public string desc { set; get; }

}

[Serializable]
public class ResultsSet
{
    /// <summary>
    /// With this constructor, pager stays null.
    /// </summary>
    public ResultsSet(Object oData)
    {
        this.data = oData;
    }

    public ResultsSet(Object oData, PagerInfo oPager)
    {
        this.data = oData;
        this.pager = oPager;
    }

    public Object data { set; get; }

    public PagerInfo pager { set; get; }
}

[Serializable]
public class PagerInfo
{
    /// <summary>
    /// By default the pager describes a single page holding one record; all values are strings.
    /// </summary>
    public PagerInfo()
    {
        this.totalrecords = "1";
        this.pagesize = "1";
        this.pageno = "1";
        this.totalpages = "1";
    }

    /// <summary>
    /// The arguments are stored as given, with no checks between them.
    /// </summary>
    public PagerInfo(String totalRecords, String pageSize, String pageNo, String totalPages)
    {
        this.totalrecords = totalRecords;
        this.pagesize = pageSize;
        this.pageno = pageNo;
        this.totalpages = totalPages;
    }

    public string totalrecords { set; get; }
    public string pagesize { set; get; }
    public string pageno { set; get; }
    public string totalpages { set; get; }
}
#endregion



[Serializable]
public class Save
{
    [JsonProperty("integrationId")]
    [Required]
    public string integrationId { get; set; }

    [Required]
    public string name { get; set; }

    [Required]
    public string imichaturl { get; set; }

    [Required]
    public string teamsecret { get; set; }
}

public class UserAuthentication
{
    /// <summary>
    /// user's key
    /// </summary>
    [Required]
    public string key { get; set; }

    /// <summary>
    /// source host name
    /// </summary>
    [Required]
    public string hostname { get; set; }
}

/// <summary>
/// This class has no members.
/// </summary>
public class APIUser
{
}



public class ProfileCustomer
{
    public List<Record> Records { get; set; }
}

[Serializable]
public class Record
{
    public string customerId { get; set; }

    public Attributes Attributes { get; set; }
}

[Serializable]
public class Attributes
{
    public string email { get; set; }

    public string name { get; set; }
}

/// <summary>
/// Counts for a batch profile creation, with one Result per customer in Results.
/// </summary>
public class Resp_ProfileCreate
{
    public int FailureCount { get; set; }
    public int TotalCount { get; set; }
    public string description { get; set; }
    public int SuccessCount { get; set; }
    public string code { get; set; }
    public List<Result> Results { get; set; }
    public string transid { get; set; }
}

public class ProfileSuccess
{
    public string teamname { get; set; }
    public string teamid { get; set; }
    public string appid { get; set; }
    public string clientkey { get; set; }
    public string oraganization { get; set; }
}

public class Result
{
    public string customerId { get; set; }
    public string description { get; set; }
    public string code { get; set; }
}

/// <summary>
/// Both the team app id and the host name must be present.
/// </summary>
public class ValidateDomain
{
    [Required]
    public string teamappid { get; set; }

    [Required]
    public string hostname { get; set; }
}

[Serializable]
public class Validate
{
    [Required]
    public string imichaturl { get; set; }

    [Required]
    public string teamsecret { get; set; }
}

/// <summary>
/// Only the integration id is needed.
/// </summary>
[Serializable]
public class Delete
{
    [Required]
    public string integrationId { get; set; }
}
