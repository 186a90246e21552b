namespace ELLERIXChat.Model.WE.Customer.OnlineSupport.Response { }
namespace ELLERIXChat.Model.Technical.CustomerTypes { }
namespace ELLERIXChat.Model.WE.Customer.Details { }
namespace ELLERIXChat.Model.Proactive { }
namespace ELLERIXChat.Model.TAT { }
namespace ELLERIXChat.Model.Invite { }
namespace ELLERIXChat.Model.WE.Agent.Info { }
