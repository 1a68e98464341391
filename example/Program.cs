// Signs in through the browser, then shows the account status, starts a Premium checkout, checks the
// payment and signs out: the caller's part of DorteRenAccountClient.
using System.Net;
using System.Text.Json;
using DorteRen;

const string callback = "http://127.0.0.1:5181/callback/";
using var listener = new HttpListener();
listener.Prefixes.Add(callback);
listener.Start();
var client = new DorteRenAccountClient();
await client.BeginAsync(callback);
var context = await listener.GetContextAsync();
var query = context.Request.QueryString;
context.Response.Close();
await client.CompleteAsync(query["state"]!, query["code"]!);
Print("status", await client.StatusAsync());
await client.BuyAsync("annual");
Print("payment", await client.CheckPaymentAsync());
await client.LogoutAsync();
Print("status", await client.StatusAsync());

static void Print(string name, object result) => Console.WriteLine(name + ": " + JsonSerializer.Serialize(result));
