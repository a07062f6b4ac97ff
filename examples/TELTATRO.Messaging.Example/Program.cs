using Newtonsoft.Json;
using TELTATRO.Messaging.Core.Workflow;
using TELTATRO.Messaging.Core.Workflow.BuilderExtensions;
using TELTATRO.Messaging.Core.Workflow.Configuration;

// Reads a saga configuration file, builds the saga it describes and prints it as the bus carries it.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: TELTATRO.Messaging.Example <saga-configuration.json>");
    return 2;
}

var configuration = JsonConvert.DeserializeObject<SagaConfiguration>(File.ReadAllText(args[0]));
var builder = new SagaBuilder(Path.GetFileNameWithoutExtension(args[0]), configuration).AddTasks(configuration.Tasks);
Console.WriteLine(JsonConvert.SerializeObject(builder.Saga, Formatting.Indented,
    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto }));
return 0;
