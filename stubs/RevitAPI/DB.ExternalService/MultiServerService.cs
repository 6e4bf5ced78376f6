// Stand-in for the Revit API: a service that keeps its registered servers and which of them are active.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService
{
    public class MultiServerService
    {
        private readonly Dictionary<Guid, IExternalServer> servers = new Dictionary<Guid, IExternalServer>();
        private readonly List<Guid> activeServerIds = new List<Guid>();

        internal MultiServerService(ExternalServiceId serviceId)
        {
            ServiceId = serviceId;
        }

        internal ExternalServiceId ServiceId { get; }

        // what the host calls on when it draws
        internal IEnumerable<IExternalServer> ActiveServers
        {
            get
            {
                lock (servers)
                    return activeServerIds.Where(servers.ContainsKey).Select(id => servers[id]).ToList();
            }
        }

        public void AddServer(IExternalServer server)
        {
            if (!Equals(server.GetServiceId(), ServiceId))
                throw new Exceptions.ArgumentException("The server belongs to another service.");
            lock (servers)
            {
                if (servers.ContainsKey(server.GetServerId()))
                    throw new Exceptions.ArgumentException("The server is already registered.");
                servers[server.GetServerId()] = server;
            }
        }

        public void RemoveServer(Guid serverId)
        {
            lock (servers)
            {
                if (!servers.Remove(serverId))
                    throw new Exceptions.ArgumentException("The server is not registered.");
                activeServerIds.Remove(serverId);
            }
        }

        public IList<Guid> GetActiveServerIds()
        {
            lock (servers)
                return activeServerIds.ToList();
        }

        public void SetActiveServers(IList<Guid> serverIds)
        {
            lock (servers)
            {
                if (serverIds.Any(id => !servers.ContainsKey(id)))
                    throw new Exceptions.ArgumentException("A server to activate is not registered.");
                activeServerIds.Clear();
                activeServerIds.AddRange(serverIds.Distinct());
            }
        }
    }
}
