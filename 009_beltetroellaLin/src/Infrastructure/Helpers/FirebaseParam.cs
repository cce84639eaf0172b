/*
 * Holds Firebase project identifiers and builds the Remote Config fetch URL at compile time by
 * interpolating the project number and API key constants into one constant string.
 */
namespace beltetro.ellaLin.Infrastructure.Helpers;

public static class FirebaseParam
{
    public const string ProjectNumber = "YOUR_PROJECT_NUMBER";
    public const string ApiKey = "YOUR_API_KEY";
    public const string AppId = "YOUR_APP_ID";

    public const string FetchUrl =
        $"https://firebaseremoteconfig.googleapis.com/v1/projects/{ProjectNumber}/namespaces/firebase:fetch?key={ApiKey}";
}
