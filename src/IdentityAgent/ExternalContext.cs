namespace ZaldaDor.Bridge.IdentityAgent;
