/*
 * Runs one licence action chosen by the first argument and prints the client's result.
 */
using ZalreLia;

var client = new ZalreLiaApiClient();
var result = args[0] switch
{
    "trial" => await client.StartTrialAsync(args[1], args[2], args[3], "1.0.0"),
    "activate" => await client.ActivateKeyAsync(args[1], "1.0.0"),
    _ => await client.RegisterAndVerifyAsync("1.0.0")
};
Console.WriteLine(result);
