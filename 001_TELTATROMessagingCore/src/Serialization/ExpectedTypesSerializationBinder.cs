namespace TELTATRO.Messaging.Core.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using DocumentBuilder.Contracts;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using Workflow.Tasks;

    /// <summary>
    /// Resolves the $type names of a task stack or a bus message only to the types these carry: the types of this
    /// assembly, of the document contracts that task parameters hold and of the given message types' assemblies, and
    /// the core library's value types, strings and generic collections of those. Any other name fails the read.
    /// </summary>
    public class ExpectedTypesSerializationBinder : DefaultSerializationBinder
    {
        private readonly HashSet<Assembly> _expectedAssemblies;

        public ExpectedTypesSerializationBinder(params Type[] messageTypes)
        {
            _expectedAssemblies = messageTypes.Select(type => type.Assembly)
                .Append(typeof(WorkflowTask).Assembly)
                .Append(typeof(DocumentParametersSource).Assembly)
                .ToHashSet();
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = base.BindToType(assemblyName, typeName);
            return IsExpectedType(type) ? type : throw new JsonSerializationException($"Type '{typeName}' is not expected here.");
        }

        private bool IsExpectedType(Type type)
        {
            if (type.IsArray)
                return IsExpectedType(type.GetElementType());
            if (!type.GetGenericArguments().All(IsExpectedType))
                return false;
            return _expectedAssemblies.Contains(type.Assembly)
                || type.Assembly == typeof(object).Assembly
                   && (type.IsValueType || type == typeof(string) || type == typeof(object) || type.Namespace == "System.Collections.Generic");
        }
    }
}
