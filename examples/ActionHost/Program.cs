// The host's part: runs a build file (options, variables, file sets and steps) through the in-memory host
// and prints every message. Usage: dotnet run --project examples/ActionHost -- <build.json>
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using RentaRel.CustomActionApi;

// Exit code 2 means wrong usage, 1 means at least one step failed, and 0 means every step that ran
// succeeded.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: ActionHost <build.json>");
    return 2;
}

using var build = JsonDocument.Parse(File.ReadAllText(args[0]));
var root = build.RootElement;
// Each file set's baseDirectory is resolved against the build file's own folder, not the current
// directory.
var folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
var host = new InMemoryHost { OnMessage = (type, message) => Console.WriteLine("  [{0}] {1}", type, message) };

// Maps JSON kinds to property values. True and false become bools, numbers become Int32 (GetInt32
// throws on fractions or values out of range), and arrays become string arrays. Any other kind
// goes through GetString, which gives null for JSON null and throws for objects.
PropertyBag ReadProperties(JsonElement json)
{
    var bag = new PropertyBag();
    foreach (var property in json.EnumerateObject())
        bag[property.Name] = property.Value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => property.Value.GetInt32(),
            JsonValueKind.Array => property.Value.EnumerateArray().Select(e => e.GetString()).ToArray(),
            _ => (object)property.Value.GetString()
        };
    return bag;
}

// The options, variables and fileSets sections are all optional. Options nest as category, then
// set, then properties, and each value is copied into the host's option set of that name. The
// steps section is required.
if (root.TryGetProperty("options", out var options))
    foreach (var category in options.EnumerateObject())
        foreach (var set in category.Value.EnumerateObject())
            foreach (var pair in ReadProperties(set.Value))
                host.GetOptions(category.Name, set.Name)[pair.Key] = pair.Value;
if (root.TryGetProperty("variables", out var variables))
    foreach (var variable in variables.EnumerateObject())
        host.Variables[variable.Name] = variable.Value.GetString();
if (root.TryGetProperty("fileSets", out var fileSets))
    foreach (var set in fileSets.EnumerateObject())
        host.FileSets[set.Name] = new FileSet(Path.Combine(folder, set.Value.GetProperty("baseDirectory").GetString()),
            set.Value.GetProperty("include").EnumerateArray().Select(e => e.GetString()).ToArray());

bool allSucceeded = true;
int number = 0;
foreach (var step in root.GetProperty("steps").EnumerateArray())
{
    var actionName = step.GetProperty("action").GetString();
    // When a step has no "method", the out variable stays a default JsonElement whose ValueKind is
    // Undefined, so the check below picks host.Run.
    Console.WriteLine("Step {0}: {1}{2}", ++number, actionName, step.TryGetProperty("method", out var method) ? "." + method.GetString() : "");
    bool succeeded;
    // The count is taken before the step so that any validation error the step adds can be
    // detected after its result has been printed.
    int validationErrors = host.ValidationErrors.Count;
    try
    {
        var action = InMemoryHost.CreateAction(actionName);
        if (method.ValueKind == JsonValueKind.String)
        {
            // The named method is called by reflection with the step's "value" string, and its
            // result must be an object array. Reflection wraps the method's exceptions in
            // TargetInvocationException, which is why the catch prints InnerException.
            var result = (object[])action.GetType().GetMethod(method.GetString()).Invoke(action, new object[] { step.GetProperty("value").GetString() });
            Console.WriteLine("  [result] " + string.Join(", ", result));
            succeeded = true;
        }
        else
        {
            succeeded = host.Run(action, step.TryGetProperty("properties", out var properties) ? ReadProperties(properties) : new PropertyBag());
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("  [error] " + (ex.InnerException ?? ex).Message);
        succeeded = false;
    }
    Console.WriteLine("  => {0}", succeeded ? "succeeded" : "FAILED");
    // A single failure makes the exit code 1, but later steps still run.
    allSucceeded &= succeeded;
    // Only a validation error stops the build. An ordinary failure goes on to the next step.
    if (host.ValidationErrors.Count > validationErrors)
    {
        Console.WriteLine("Validation failed: the build ends here.");
        break;
    }
}

Console.WriteLine("Variables:");
foreach (var pair in host.Variables)
    Console.WriteLine("  {0} = {1}", pair.Key, pair.Value);
return allSucceeded ? 0 : 1;
