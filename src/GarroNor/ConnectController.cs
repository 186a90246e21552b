/*
 * Exposes integration validate, save and delete endpoints; each hands its request body to a new
 * APITeamInfo and returns that object's APIResponse unchanged.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using ELLERIXChat.Classes;
using WebPMS.Classes;
using WebPMS.Config;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using ELLERIXChat.Model;
using ELLERIX.SqlWrapper;

namespace GarroNor
{
	/// <summary>
	/// Allows cross-origin calls from any origin, with any header and method.
	/// </summary>
	[EnableCorsAttribute("*", "*", "*")]
	public class ConnectController : ApiController
	{
		/// <summary>
		/// ValidateModel runs before the body reaches APITeamInfo, and IgnoreApi keeps this route
		/// out of generated API descriptions.
		/// </summary>
		[Route("integration/validate")]
		[ValidateModel]
		[ApiExplorerSettings(IgnoreApi = true)]
		public APIResponse Validate([FromBody]Validate validate)
		{
			// A fresh instance per request, so no state carries between calls.
			APITeamInfo apiTeamInfo = new APITeamInfo();
			return apiTeamInfo.ValidateIntegrationDetails(validate);
		}

		[Route("integration/save")]
		[ValidateModel]
		[ApiExplorerSettings(IgnoreApi = true)]
		public APIResponse Save([FromBody]Save save)
		{
			APITeamInfo apiTeamInfo = new APITeamInfo();
			return apiTeamInfo.SaveIntegrationDetails(save);
		}

		[Route("integration/delete")]
		[HttpPost]
		[ValidateModel]
		[ApiExplorerSettings(IgnoreApi = true)]
		public APIResponse Delete([FromBody]Delete delete)
		{
			APITeamInfo apiTeamInfo = new APITeamInfo();
			return apiTeamInfo.DeleteIntegrationDetails(delete);
		}
	}
}
