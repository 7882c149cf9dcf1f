// The host's part of the start: finds the plug-in's providers by their alias names and runs one verb against
// the chosen provider and its default device (ANDROID_SERIAL chooses one).
using System;
using System.Linq;
using System.Reflection;
using NiceIO;
using Pram;
using Pram.Core;
using Pram.ExceptionHandling;
using Pram.Exceptions;
using ApplicationId = Pram.ApplicationId;

// Every usage error below throws a PramException carrying this text, so a user who gives too few
// arguments, an unknown provider or an unknown verb sees the whole list of verbs.
var usage = "usage: example providers\n" +
            "       example <provider> describe | detect | default | env-id <text> | properties | pull-env <device path> <host path>\n" +
            "       example <provider> app-id <path> | deploy <path> [hint] | start <app id> [args...] | run <app id> [args...]\n" +
            "       example <provider> status <app id> | kill <app id> | pull <app id> <relative path> <host path> | pull-all <app id> <host folder>";

// Takes each concrete Provider type in the named assembly and expands it into one (alias, type)
// pair per alias name, so a provider with two aliases appears twice, both pointing at the same
// type.
var providers = Assembly.Load("Pram.Platform.Android").GetTypes()
    .Where(t => typeof(Provider).IsAssignableFrom(t) && !t.IsAbstract)
    .SelectMany(t => t.GetCustomAttribute<ProviderAliasNamesAttribute>().Names.Select(alias => (alias, type: t)))
    .ToArray();

return PramExceptionHandler.Run(() =>
{
    // The providers verb is checked before the length test because it needs no second argument; a
    // new instance is created for each alias only to read its Blurb.
    if (args.FirstOrDefault() == "providers")
    {
        foreach (var (alias, type) in providers)
            Console.WriteLine($"{alias}: {((Provider)Activator.CreateInstance(type)).Blurb}");
        return 0;
    }
    if (args.Length < 2)
        throw new PramException(usage);

    // On a value-tuple array, FirstOrDefault returns a default tuple whose type is null when no
    // alias matches, and the ?? turns that null into the error; when aliases repeat, the first
    // match wins.
    var providerType = providers.FirstOrDefault(p => p.alias == args[0]).type ?? throw new PramException($"No provider named '{args[0]}'\n{usage}");
    var provider = (Provider)Activator.CreateInstance(providerType);
    // A missing argument gives the usage text: for example, "x pull-env /sdcard/a" has four
    // arguments, so Arg(3) throws.
    string Arg(int index) => args.Length > index ? args[index] : throw new PramException(usage);
    // Device and Application are local functions, so they run only when a verb calls them;
    // describe, detect, env-id and app-id therefore work with no device attached.
    EnvironmentId Device() => provider.GetDefault() ?? throw new PramException("No device found");
    ApplicationController Application() => provider.ApplicationControllerFor(Device(), new ApplicationId(Arg(2)));
    // These are the arguments after the application id that start and run pass on; the array is
    // empty when there are three arguments or fewer.
    var rest = args.Skip(3).ToArray();

    switch (args[1])
    {
        case "describe":
            Console.WriteLine(provider.Description);
            foreach (var envVar in provider.EnvironmentVariables)
                Console.WriteLine($"{envVar.Name}: {envVar.Description}");
            break;
        case "detect":
            foreach (var environmentId in provider.Detect())
                Console.WriteLine(environmentId);
            break;
        case "default":
            Console.WriteLine(Device());
            break;
        case "env-id":
            Console.WriteLine(provider.CreateEnvironmentId(Arg(2)));
            break;
        case "properties":
            foreach (var property in provider.EnvironmentControllerFor(Device()).GetProperties())
                Console.WriteLine($"{property.Key}: {property.Value}");
            break;
        case "pull-env":
            provider.EnvironmentControllerFor(Device()).PullFile(Arg(2), Arg(3));
            break;
        case "app-id":
            Console.WriteLine(provider.DetectApplicationId(Arg(2)));
            break;
        case "deploy":
            var applicationId = provider.DetectApplicationId(Arg(2));
            // Enum.Parse matches the hint's name case-sensitively and throws ArgumentException for
            // a name that is not in DeploymentSchemeHint.
            var hint = args.Length > 3 ? Enum.Parse<DeploymentSchemeHint>(args[3]) : DeploymentSchemeHint.Default;
            provider.ApplicationControllerFor(Device(), applicationId).Deploy(Arg(2), hint);
            Console.WriteLine($"Deployed {applicationId}");
            break;
        case "start":
            Application().StartDetached(true, rest);
            break;
        case "run":
            // The application's exit code becomes this program's own return value, and both
            // streams are disposed once the attached start returns or throws.
            using (var output = Console.OpenStandardOutput())
            using (var error = Console.OpenStandardError())
            {
                try
                {
                    return Application().StartAttached(Timeout.Infinite, output, error, rest);
                }
                catch (NotSupportedException)
                {
                    // A provider that cannot attach throws NotSupportedException, which is
                    // rethrown here as a PramException naming the alias the user typed.
                    throw new PramException($"{args[0]} does not support attached starts");
                }
            }
        case "status":
            Console.WriteLine(Application().GetStatus());
            break;
        case "kill":
            Application().Kill();
            break;
        case "pull":
            Application().PullFile(Arg(3), Arg(4));
            break;
        case "pull-all":
            Application().PullAllApplicationFiles(Arg(3));
            break;
        default:
            throw new PramException(usage);
    }
    // Every verb that gets this far without throwing returns 0.
    return 0;
});
