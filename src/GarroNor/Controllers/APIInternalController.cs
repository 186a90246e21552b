/*
 * Exposes two internal endpoints through a controller whose repository is injected by constructor.
 * The token-protected POST checks a forget-customer body against the caller's team, queues it
 * through the repository and maps the numeric result to an HTTP response. The GET endpoint clears
 * the cached common messages, and only for local callers.
 */
using GarroNor.Utils;
using ELLERIXChat.Contract;
using ELLERIXChat.Model;
using System.Web.Http;
using System.Linq;
using System.Web;
using System.Net;
using System.Web.Http.Description;
using System.Web.Http.Cors;

namespace GarroNor.Controllers
{
  [EnableCors(origins: "*", headers: "*", methods: "*")]
  [ApiExplorerSettings(IgnoreApi = true)]
  public class APIInternalController : ApiController
  {
    private readonly IAPIInternalRepository _apiInternalRepository;

    public APIInternalController(IAPIInternalRepository apiInternalRepository)
    {
      _apiInternalRepository = apiInternalRepository;
    }

    [HttpPost]
    [Route("customer/forget")]
    [TokenAuthorize]
    public IHttpActionResult ProcessForgetCustomerRequest(FCMetaInfo fcMetaInfo)
    {
      if (fcMetaInfo == null)
        return Request.ErrorResult("GARRONOR_EMPTY_BODY");
      if (!ModelState.IsValid)
        return BadRequest(ModelState);

      TeamInfo teamInfo = Request.GetTeamInfo();
      // The body's GroupId must equal the usergroupid of the team attached to the request, so a
      // caller can only act on its own group.
      if (teamInfo.usergroupid != fcMetaInfo.GroupId)
        return Request.ErrorResult("GARRONOR_GROUP_BADREQUEST");
      if (!fcMetaInfo.CustomerIdentifier.Any())
        return Request.ErrorResult("GARRONOR_CI_NOT_PROVIDED");

      // Only the first customer identifier is sent. It is always typed as a phone number and
      // queued unassigned by SYSTEM, and a null CustomerId becomes an empty string.
      int rsltProcessFCWF = _apiInternalRepository.AddForgetCustomerRequest(fcMetaInfo.GroupId, fcMetaInfo.CustomerIdentifier.First(), fcMetaInfo.CustomerId ?? string.Empty, CustomerIdType.PHONENUMBER, QueueStatus.UNASSIGNED, "SYSTEM");
      // 100 is success and returns 204 with no body. 101 and 102 each name their failure, 103 and
      // 104 both report a request already initiated, and any other value is an internal error.
      switch (rsltProcessFCWF)
      {
        case 100:
          return StatusCode(HttpStatusCode.NoContent);
        case 101:
          return Request.ErrorResult("GARRONOR_CUSTOMER_PROFILE_NOTFOUND");
        case 102:
          return Request.ErrorResult("GARRONOR_FC_CUSTOMERID_INVALID");
        case 103:
        case 104:
          return Request.ErrorResult("GARRONOR_FC_INITIATED");
        default:
          return Request.ErrorResult("GARRONOR_INTERNAL_ERROR");
      }
    }

    /// <summary>
    /// Refresh Commn Message Cache
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [Route("refresh")]
    public IHttpActionResult RefreshCommnMessageCache()
    {
      if (!HttpContext.Current.Request.IsLocal)
        return Request.ErrorResult("GARRONOR_FORBIDDEN");
      // Clears the application-level entry. When ENABLE_MEMCACHE is Y, null is also passed to
      // RedisCache.Manage for the same key.
      HttpContext.Current.Application["WMS_COMMON_MESSAGES"] = null;
      if (ELLERIXChat.Classes.ConfigHandler.GetConfigValue("ENABLE_MEMCACHE") == "Y")
        RedisCache.Manage("WMS_COMMON_MESSAGES", null);
      return StatusCode(HttpStatusCode.NoContent);
    }
  }
}
