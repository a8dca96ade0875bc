using System.Text.Json;
using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Guards;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Common.Managers;
using AlriVio.Agent.Core.Models;

namespace AlriVio.Agent.Service;

public sealed partial class AgentWorker
{
}
