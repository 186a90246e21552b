/*
 * Serves HTTP endpoints that create, update, fetch and list agents under v1.0 routes and users
 * under v2.0 routes, all backed by the injected user repository. Most actions follow the same
 * order: reject a null body, reject invalid model state, read the caller's team context from the
 * token with Request.GetTeamInfo, call the repository scoped to that team, and then map the
 * outcome to an HTTP result. Repository exceptions whose message exactly equals one of a few
 * validation keys are returned as that key's error. Any other exception becomes a generic
 * request-failed error with the exception attached. The v1.0 actions answer with plain Created, Ok
 * or NoContent results, while the v2.0 actions wrap their payload in Request.Response together
 * with a success message key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using ELLERIXChat.Contract;
using ELLERIXChat.Data;
using ELLERIXChat.Model;
using GarroNor.Utils;
using ELLERIXChat.Users;
using Newtonsoft.Json;
using Swashbuckle.Swagger.Annotations;


namespace GarroNor.Controllers
{

    /// <summary>
    /// Cross-origin requests are accepted from any origin, with any header and any method, for
    /// every action in this controller.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class UsersController : ApiController
    {
        /// <summary>
        /// This is the controller's only state. It is assigned once in the constructor and is
        /// shared by every action.
        /// </summary>
        private readonly IUserRepository _userRepository;

        /// <summary>
        /// The repository is stored without a null check. A null repository only fails once an
        /// action calls it inside its try block, and that caller then gets the action's generic
        /// request-failed error.
        /// </summary>
        public UsersController(IUserRepository userRepository)
        {
            _userRepository = userRepository;
        }

        /// <summary>
        /// Add a single user.
        /// </summary>
        /// <remarks>If locationKey is not assigned in JSON it will be assigned with businessKey.</remarks>
        /// <param name="agentDetails">User details.</param>
        [SwaggerResponse(HttpStatusCode.Created, "The user details successfully created.")]
        [Route("v1.0/agents")]
        [TokenAuthorize]
        [HttpPost]
        [ResponseType(typeof(AgentDetailedInfo))]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_CONFLICT     , Description = MessageKeys.GARRONOR_AGENT_CONFLICT    )]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID, Description = MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID, Description = MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_EMAILID_CONFLICT, Description = MessageKeys.GARRONOR_AGENT_EMAILID_CONFLICT)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED)]
        [SwaggerResponse(MessageKeys.GARRONOR_EMPTY_BODY, Description = MessageKeys.GARRONOR_EMPTY_BODY)]
        [SwaggerResponse(MessageKeys.GARRONOR_BADREQUEST, Description = MessageKeys.GARRONOR_BADREQUEST)]
        public IHttpActionResult PostAgent([FromBody] AgentPostParams agentDetails)
        {
            // A missing JSON body binds to null. Testing for it before ModelState gives the caller
            // the dedicated empty-body error instead of a model-validation result.
            if (agentDetails == null)
                return Request.ErrorResult(MessageKeys.GARRONOR_EMPTY_BODY);

            // if invalid model then return bad request

            if (ModelState.IsValid == false)
                return this.Request.BadRequestResult(this.ModelState);

            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();

            // GetTeamInfo runs before this try block, so a failure while reading the token context
            // is not turned into one of this action's error keys.
            try
            {
                // The user group and team come from the token, not from the body, so an agent is
                // always created inside the caller's own team.
                var _agent = _userRepository.AddAgent(teamDetails.usergroupid, teamDetails.teamid, agentDetails);

                // The repository signals a duplicate by returning null rather than throwing, and
                // that null is reported as an agent conflict.
                if (_agent == null)
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_CONFLICT);
                else
                    return Created(String.Format("{0}/{1}", Request.RequestUri.OriginalString, _agent.Id), _agent);

            }
            catch (Exception ex)
            {
                // Validation failures reach this point as exceptions, and they are recognised by
                // exact string equality between the exception message and the message keys.
                // Changing the text thrown by the repository therefore changes which branch runs.
                if (ex.Message == MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID ||
                    ex.Message == MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID ||
                    ex.Message == MessageKeys.GARRONOR_AGENT_EMAILID_CONFLICT)
                {
                    // The exception message is itself the message key, so it is passed straight
                    // through as the error.
                    return Request.ErrorResult(ex.Message);
                }
                else
                {
                    // Every other failure, including unexpected runtime errors, collapses into the
                    // update-request-failed key, with the exception passed along to ErrorResult.
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED, ex);
                }
            }
        }

        /// <remarks>It does not allow to update firstName, lastName and email.</remarks>
        [Route("v1.0/agents/{id:int}")]
        [TokenAuthorize]
        [SwaggerResponse(HttpStatusCode.NoContent, Description = "The user details successfully updated.")]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_NOTFOUND    , Description = MessageKeys.GARRONOR_AGENT_NOTFOUND           )]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID, Description = MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID, Description = MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED)]
        [SwaggerResponse(MessageKeys.GARRONOR_EMPTY_BODY, Description = MessageKeys.GARRONOR_EMPTY_BODY)]
        [SwaggerResponse(MessageKeys.GARRONOR_BADREQUEST, Description = MessageKeys.GARRONOR_BADREQUEST)]
        [HttpPut]
        public IHttpActionResult PutAgent(int id, [FromBody] AgentPutParams agentDetails)
        {
            // Follows the same order of guards as PostAgent: null body first, then model state,
            // then the token context.
            if (agentDetails == null)
                return Request.ErrorResult(MessageKeys.GARRONOR_EMPTY_BODY);

            // if invalid model then return bad request
            if (ModelState.IsValid == false)
                return this.Request.BadRequestResult(this.ModelState);

            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();

            try
            {
                // UpdateAgent reports success as a bool. True gives 204 No Content with no body,
                // and false is treated as the id not existing in the caller's team.
                if (_userRepository.UpdateAgent(teamDetails.usergroupid, teamDetails.teamid, id, agentDetails))
                {
                    return StatusCode(HttpStatusCode.NoContent);
                }
                else
                {
                    //not Found
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_NOTFOUND);
                }
            }
            catch (Exception ex)
            {
                // Only the business-key and location-key messages are recognised here. An email
                // conflict thrown during an update falls through to the generic failure branch.
                if (ex.Message == MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID ||
                    ex.Message == MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID)
                {
                    return Request.ErrorResult(ex.Message);
                }
                else
                {
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED, ex);
                }
            }
        }
        /// <summary>
        /// Updates a single user
        /// </summary>
        /// <param name="agentDetails">User details.</param>
        /// <remarks>It does not allow to update firstName, lastName and email.</remarks>
        [Route("v2.0/users/{id:int}")]
        [TokenAuthorize]
        [HttpPut]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_NOTFOUND, Description = MessageKeys.GARRONOR_AGENT_NOTFOUND)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID, Description = MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID, Description = MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_USER_UPDATED, Description = MessageKeys.GARRONOR_USER_UPDATED)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED)]
        [SwaggerResponse(MessageKeys.GARRONOR_EMPTY_BODY, Description = MessageKeys.GARRONOR_EMPTY_BODY)]
        [SwaggerResponse(MessageKeys.GARRONOR_BADREQUEST, Description = MessageKeys.GARRONOR_BADREQUEST)]

        public IHttpActionResult PutAgent_V2(int id, [FromBody] AgentPutParams agentDetails)
        {
            // Behaves like PutAgent, but on success it returns the updated user instead of an
            // empty 204.
            if (agentDetails == null)
                return Request.ErrorResult(MessageKeys.GARRONOR_EMPTY_BODY);

            // if invalid model then return bad request
            if (ModelState.IsValid == false)
                return this.Request.BadRequestResult(this.ModelState);

            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();

            try
            {
                // This variable is only filled through UpdateUser's out parameter, and it is read
                // only when the call returns true.
                UserDetailedInfo user;

                if (_userRepository.UpdateUser(teamDetails.usergroupid, teamDetails.teamid, id, agentDetails, out user))
                {
                    // The updated record is wrapped with the user-updated key rather than returned
                    // as a bare object.
                    return Request.Response(MessageKeys.GARRONOR_USER_UPDATED, user);
                }
                else
                {
                    //not Found
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_NOTFOUND);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message == MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID ||
                    ex.Message == MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID)
                {
                    return Request.ErrorResult(ex.Message);
                }
                else
                {
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED, ex);
                }
            }
        }

        /// <summary>
        /// Retrieves agent details by Id.
        /// </summary>
        /// <param name="id">User Id.</param>
        [TokenAuthorize]
        [Route("v1.0/agents/{id:int}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, "The user details were retrieved.", typeof(AgentDetailedInfo))]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_NOTFOUND        , Description = MessageKeys.GARRONOR_AGENT_NOTFOUND    )]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_GET_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENT_GET_REQUESTFAILED)]
        public IHttpActionResult GetAgent(int id)
        {
            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();

            try
            {
                // The lookup is scoped by team id alone; the user group id from the token is not
                // passed here.
                var agent = _userRepository.GetAgent(teamDetails.teamid, id);

                // A null result means the id was not found within the caller's team.
                if (agent == null)
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_NOTFOUND);
                else
                    return Ok(agent);
            }
            catch (Exception ex)
            {
                // Any exception from the lookup is reported as a get-request failure.
                return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_GET_REQUESTFAILED, ex);
            }
        }

        /// <summary>
        /// Retrieves all agents.
        /// </summary>
        /// <param name="acceptingChats">Search param to apply to user results.</param>
        /// <param name="status">Status of User Like 'online','away','offline'.</param>
        [Route("v1.0/agents")]
        [HttpGet]
        [TokenAuthorize]
        [SwaggerResponse(HttpStatusCode.OK, "The list of user were retrieved.", typeof(AgentsDetailInfo))]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED)]
        public IHttpActionResult GetAgents(
            bool? acceptingChats = null,
            string status = null)
        {
            UserStatus userStatus;
            // Enum.TryParse is case-insensitive here, and it returns false for a null string. This
            // is why the next check only fails when a status was actually supplied.
            bool parseSuccess = Enum.TryParse(status, true, out userStatus);
            // Leaving out status means no status filter. A supplied value that does not parse to a
            // UserStatus name is rejected before the repository is touched.
            if (status != null && !parseSuccess)
            {
                // This path uses the framework's plain BadRequest with an inline message, not one
                // of the MessageKeys error results.
                return BadRequest(string.Format("The status:{0} is not valid.", status));
            }

            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();

            try
            {
                // When no status was given, null is passed as the filter. Otherwise the parsed
                // enum is passed as its underlying integer value. acceptingChats is forwarded
                // unchanged, including null.
                var agents = _userRepository.GetAgents(teamDetails.teamid, acceptingChats, status == null ? (int?)null : (int) userStatus);

                return Ok(agents);

            }
            catch (Exception ex) 
            {
                // All repository failures while listing are reported with the agents-get-failed
                // key.
                return Request.ErrorResult(MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED, ex);

            }
        }

        /// <summary>
        /// Add a single user.
        /// </summary>
        /// <remarks>If locationKey is not assigned in JSON it will be assigned with businessKey.</remarks>
        /// <param name="userDetails">User details.</param>
        [SwaggerResponse(HttpStatusCode.Created, "The user details successfully created.")]
        [Route("v2.0/users")]
        [TokenAuthorize]
        [HttpPost]
        [ResponseType(typeof(ActionResponse<UserDetailedInfo>))]
        [SwaggerResponse(MessageKeys.GARRONOR_USER_CREATED, Description = MessageKeys.GARRONOR_USER_CREATED)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_CONFLICT     , Description = MessageKeys.GARRONOR_AGENT_CONFLICT    )]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID, Description = MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID, Description = MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_EMAILID_CONFLICT, Description = MessageKeys.GARRONOR_AGENT_EMAILID_CONFLICT)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED)]
        [SwaggerResponse(MessageKeys.GARRONOR_EMPTY_BODY, Description = MessageKeys.GARRONOR_EMPTY_BODY)]
        [SwaggerResponse(MessageKeys.GARRONOR_BADREQUEST, Description = MessageKeys.GARRONOR_BADREQUEST)]
        public IHttpActionResult PostAgent_V2([FromBody] AgentPostParams userDetails)
        {
            // Follows the same checks and exception mapping as PostAgent, but it calls AddUser and
            // returns a wrapped response.
            if (userDetails == null)
                return Request.ErrorResult(MessageKeys.GARRONOR_EMPTY_BODY);

            // if invalid model then return bad request

            if (ModelState.IsValid == false)
                return this.Request.BadRequestResult(this.ModelState);

            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();

            try
            {
                // Creation is scoped by the user group and team taken from the token, exactly as
                // in PostAgent.
                var user = _userRepository.AddUser(teamDetails.usergroupid, teamDetails.teamid, userDetails);

                // A null result again means a conflict with an existing user.
                if (user == null)
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_CONFLICT);
                else
                    return Request.Response(MessageKeys.GARRONOR_USER_CREATED, user);

            }
            catch (Exception ex)
            {
                // The same three messages as in PostAgent, including email conflict, are passed
                // back as their own keys.
                if (ex.Message == MessageKeys.GARRONOR_AGENT_BUSINESSKEY_INVALID ||
                    ex.Message == MessageKeys.GARRONOR_AGENT_LOCATIONKEY_INVALID ||
                    ex.Message == MessageKeys.GARRONOR_AGENT_EMAILID_CONFLICT)
                {
                    return Request.ErrorResult(ex.Message);
                }
                else
                {
                    // Unrecognised exceptions share the update-request-failed key with the v1.0
                    // endpoints.
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_UPDATE_REQUESTFAILED, ex);
                }
            }
        }


        /// <summary>
        /// Retrieves User details by Id.
        /// </summary>
        /// <param name="id">User Id.</param>
        [TokenAuthorize]
        [Route("v2.0/users/{id:int}")]
        [HttpGet]
        [ResponseType(typeof(ActionResponse<UserDetailedInfo>))]
        [SwaggerResponse(MessageKeys.GARRONOR_USER_RETRIEVED, Description = MessageKeys.GARRONOR_USER_RETRIEVED)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_NOTFOUND        , Description = MessageKeys.GARRONOR_AGENT_NOTFOUND    )]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENT_GET_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENT_GET_REQUESTFAILED)]
        public IHttpActionResult GetAgent_V2(int id)
        {
            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();

            try
            {
                // GetUser is scoped by team id only, mirroring GetAgent, but it returns the v2.0
                // user shape.
                var agent = _userRepository.GetUser(teamDetails.teamid, id);

                if (agent == null)
                    return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_NOTFOUND);
                else
                    return Request.Response(MessageKeys.GARRONOR_USER_RETRIEVED, agent);
            }
            catch (Exception ex)
            {
                // Failures use the same get-request-failed key as the v1.0 lookup.
                return Request.ErrorResult(MessageKeys.GARRONOR_AGENT_GET_REQUESTFAILED, ex);
            }
        }

        /// <summary>
        /// Retrieves all user.
        /// </summary>
        [Route("v2.0/users")]
        [HttpGet]
        [TokenAuthorize]
        [ResponseType(typeof(ActionResponse<UsersDetailInfo>))]
        [SwaggerResponse(MessageKeys.GARRONOR_USERS_RETRIEVED, Description = MessageKeys.GARRONOR_USERS_RETRIEVED)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED)]
        [SwaggerResponse(MessageKeys.GARRONOR_BADREQUEST, Description = MessageKeys.GARRONOR_BADREQUEST)]
        public IHttpActionResult GetAgents_V2([FromUri(Name = "", SuppressPrefixCheck = true)] PagingReq pagingReq)
        {
            // PagingReq is bound from the query string with no prefix, so its validation errors
            // appear in ModelState here. It can still be null when no paging parameters are sent.
            if (ModelState.IsValid == false)
                return this.Request.BadRequestResult(this.ModelState);

            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();

            try
            {

                // The page size is fixed by Util.PageSize, and the page defaults to 1 when the
                // paging object or its Page is null. For example, /v2.0/users with no query string
                // reads the first page.
                var users = _userRepository.GetUsers(teamDetails.teamid, Util.PageSize, pagingReq?.Page ?? 1);
                // Pagination links are built from the request and the total row count, so they are
                // attached after the page has been fetched.
                users.Links = Request.GetPaginationData(users.TotalCount);

                return Request.Response(MessageKeys.GARRONOR_USERS_RETRIEVED, users);

            }
            catch (Exception ex)
            {
                // Listing failures reuse the agents-get-failed key.
                return Request.ErrorResult(MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED, ex);

            }
        }

        /// <summary>
        /// Retrieves all user.
        /// </summary>
        /// <param name="query">Search query.</param>
        [Route("v2.0/users/search")]
        [HttpPost]
        [TokenAuthorize]
        [ResponseType(typeof(ActionResponse<UsersDetailInfo>))]
        [SwaggerResponse(MessageKeys.GARRONOR_USERS_RETRIEVED, Description = MessageKeys.GARRONOR_USERS_RETRIEVED)]
        [SwaggerResponse(MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED, Description = MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED)]
        [SwaggerResponse(MessageKeys.GARRONOR_USERPARAM_NOTVALID, Description = MessageKeys.GARRONOR_USERPARAM_NOTVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_OPERATOR_NOTVALID, Description = MessageKeys.GARRONOR_OPERATOR_NOTVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_CONDITION_NOTVALID, Description = MessageKeys.GARRONOR_CONDITION_NOTVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_PARAM_VALUE_NOTVALID, Description = MessageKeys.GARRONOR_PARAM_VALUE_NOTVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_SEARCHQUERY_FORMAT_NOTVALID, Description = MessageKeys.GARRONOR_SEARCHQUERY_FORMAT_NOTVALID)]
        [SwaggerResponse(MessageKeys.GARRONOR_EMPTY_BODY, Description = MessageKeys.GARRONOR_EMPTY_BODY)]
        [SwaggerResponse(MessageKeys.GARRONOR_BADREQUEST, Description = MessageKeys.GARRONOR_BADREQUEST)]
        
        public IHttpActionResult GetAgents_Search_V2([FromBody] dynamic query, [FromUri(Name = "", SuppressPrefixCheck = true)] PagingReq pagingReq)
        {
            // The body is bound as dynamic, so no typed model validation runs on it; only its
            // absence is checked here.
            if (query == null)
                return Request.ErrorResult(MessageKeys.GARRONOR_EMPTY_BODY);

            // if invalid model then return bad request
            if (ModelState.IsValid == false)
                return this.Request.BadRequestResult(this.ModelState);

            //Retrieve user context from token
            TeamInfo teamDetails = Request.GetTeamInfo();
            try
            {
                // TryGetSearchQuery fills this builder. On success it holds the where clause
                // passed to GetUsers; on failure its text is used as the error key.
                StringBuilder whereClause = new StringBuilder();
                UserFiltrationCriteria searchQuery;
                List<string> errorParam = new List<string>();
                // TryGetSearchQuery receives this counter by ref together with the criteria, the
                // builder and the error list.
                int whereConditionCount = 0;

                // TryGetSearchQuery turns the dynamic body into UserFiltrationCriteria and builds
                // the where clause from it. On failure it reports which parameters were wrong
                // through errorParam.
                if (!Util.TryGetSearchQuery<UserFiltrationCriteria>(query, out searchQuery, whereClause, ref whereConditionCount, ref errorParam)) 
                {
                    // The string form of the criteria is appended to the error parameters that
                    // TryGetSearchQuery collected.
                    errorParam.Add(searchQuery.ToString());

                    // The builder's text is passed in the position where other calls pass a
                    // message key, with the collected parameters as extra error values.
                    return Request.ErrorResult(whereClause.ToString(), errorParam.ToArray());
                } 

                // The generated where clause narrows the same paged, team-scoped GetUsers query
                // that GetAgents_V2 uses, with the same page size and page default.
                var users = _userRepository.GetUsers(teamDetails.teamid, Util.PageSize, pagingReq?.Page ?? 1, whereClause.ToString());
                // Links are built from the filtered total count, so the page links cover only the
                // matching users.
                users.Links = Request.GetPaginationData(users.TotalCount);

                return Request.Response(MessageKeys.GARRONOR_USERS_RETRIEVED, users);

            }
            catch (Exception ex)
            {
                // Any exception while parsing the query or while querying is reported with the
                // agents-get-failed key.
                return Request.ErrorResult(MessageKeys.GARRONOR_AGENTS_GET_REQUESTFAILED, ex);

            }
        }

    }

}
