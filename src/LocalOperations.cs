/*
 * Exposes a running game instance to local moderation tools over a per-instance named pipe,
 * advertised by a JSON descriptor file. The game side calls Publish with status samples, polls
 * TryCommand for queued moderation commands and reports back through Result. A background worker
 * answers one pipe client at a time through Handle. Every mutable field is shared between these
 * callers and is only touched under gate. Clients use the static Call, which frames messages with
 * Read and Write the same way the server does.
 */
using System.Diagnostics; using System.IO; using System.IO.Pipes; using System.Linq; using System.Runtime.InteropServices; using System.Security.AccessControl; using System.Security.Principal; using System.Text; using System.Text.Json; using Talrerel.Operations; namespace Talrerel.Launcher.Core;
public sealed class LocalOperations:IDisposable
{
 public static string DirectoryPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TALREREL Operations","local");
 readonly string instance,descriptor,pipe; readonly CancellationTokenSource stop=new();readonly Task worker; readonly object gate=new();
 readonly Queue<OpsCommand> pending=new();readonly OrderedDictionary<string,object>outcomes=new();readonly Dictionary<string,long>expiries=new();readonly List<JsonElement> capture=new();
 OpsSample? latest;string reportingState="connecting",reportingError="";DateTime captureUntil,captureExpires;long lastReport;int captureBytes;
 /// <summary>
 /// Turns off inherited access rules and grants full control only to the current user, so the
 /// descriptor is readable by that user alone. The pipe worker starts last, after the descriptor
 /// exists.
 /// </summary>
 public LocalOperations(string instance){this.instance=instance;pipe="talrerel-ops-"+instance;Directory.CreateDirectory(DirectoryPath);descriptor=Path.Combine(DirectoryPath,instance+".json");JsonFile.Write(descriptor,new{instance,pipe,pid=Environment.ProcessId});var security=new FileSecurity();security.SetAccessRuleProtection(true,false);security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent()!.User!,FileSystemRights.FullControl,AccessControlType.Allow));new FileInfo(descriptor).SetAccessControl(security);worker=Task.Run(Run);}
 /// <summary>
 /// During a capture window each sample is kept while the buffer stays within 10,485,760 bytes. A
 /// sample that would exceed the cap is dropped, but a later, smaller sample can still fit.
 /// </summary>
 public void Publish(OpsSample sample){lock(gate){latest=sample;if(DateTime.UtcNow<captureUntil){var n=JsonSerializer.SerializeToElement(sample,OperationsApi.Json);var b=Encoding.UTF8.GetByteCount(n.GetRawText());if(captureBytes+b<=10_485_760){capture.Add(n);captureBytes+=b;}}}}
 /// <summary>
 /// A non-positive success value leaves the previous last-report time unchanged.
 /// </summary>
 public void Reporting(string state,string error="",long success=0){lock(gate){reportingState=state;reportingError=error;if(success>0)lastReport=success;}}
 public bool TryCommand(out OpsCommand command){lock(gate){if(pending.Count>0){command=pending.Dequeue();return true;}}command=null!;return false;}
 /// <summary>
 /// Ids no longer in outcomes are ignored. Terminal states remove the expiry so that the sweep in
 /// Handle cannot later overwrite them as expired.
 /// </summary>
 public void Result(OpsCommand command,string state,string detail){lock(gate){if(outcomes.ContainsKey(command.Id)){outcomes[command.Id]=new{command.Id,state,detail};if(state=="completed"||state=="failed")expiries.Remove(command.Id);}}}
 object Handle(JsonElement request)
 {
  // Returns an empty string when the key is missing or not a string, so the comparisons below
  // simply fail.
  string Text(string key)=>request.TryGetProperty(key,out var node)&&node.ValueKind==JsonValueKind.String?node.GetString()!:"";
  lock(gate)
  {
   // Runs on every request. Keys are copied first because entries are removed while iterating.
   foreach(var id in expiries.Keys.ToArray())if(expiries[id]<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()){outcomes[id]=new{Id=id,state="expired",detail="No completed game acknowledgement before expiry"};expiries.Remove(id);}
   // captureExpires is set seven days after a capture command. Until the first capture it is the
   // default minimum value, so this only clears an empty buffer.
   if(DateTime.UtcNow>captureExpires){capture.Clear();captureBytes=0;}
   // Sample age below 20 s reads live, 20–59 s stale and 60 s or more offline. For example, a
   // sample from 25 s ago is reported as stale.
   if(Text("action")=="show")return new{instance,latest,outcomes=outcomes.Values.ToArray(),reporting=new{state=reportingState,error=reportingError,lastReport},local=latest==null?"unavailable":DateTimeOffset.UtcNow.ToUnixTimeSeconds()-latest.UnixTime<60?DateTimeOffset.UtcNow.ToUnixTimeSeconds()-latest.UnixTime<20?"live":"stale":"offline"};
   if(Text("action")=="export")return new{instance,captureBytes,samples=capture.ToArray()};
   if(Text("action")=="result")return outcomes.TryGetValue(Text("id"),out var value)?value:new{state="unavailable"};
   // The show, export and result reads above skip this check. Queuing a command needs a host
   // sample with a session id that is under 20 s old.
   if(latest is not{Role:"host",SessionId.Length:>0}||DateTimeOffset.UtcNow.ToUnixTimeSeconds()-latest.UnixTime>=20) throw new InvalidOperationException("A fresh local host session is required");
   if(Text("sessionId")!=latest.SessionId) throw new InvalidOperationException("Replacement or wrong session rejected");
   var command=JsonSerializer.Deserialize<OpsCommand>(request,OperationsApi.Json)??throw new InvalidDataException();
   // Because this check runs first, a global ban or unban is rejected with this message rather
   // than the next one.
   if(command.Action is "ban" or "unban" && command.Scope!="host") throw new InvalidOperationException("Local bans must use host scope");
   if(command.Scope=="global") throw new InvalidOperationException("Global moderation requires the owner website");
   if(!new[]{"kick","ban","unban","end","capture"}.Contains(command.Action)||string.IsNullOrWhiteSpace(command.Reason)||command.Reason.Length>240) throw new InvalidOperationException("Valid action and reason required");
   // A target must have either a parseable Guid account id or a nonzero Steam id.
   if(command.Action is "kick" or "ban" or "unban" && !Guid.TryParse(command.AccountId,out _) && command.SteamId==0) throw new InvalidOperationException("Authenticated account or verified Steam identity required");
   if(command.BanExpires<0) throw new InvalidOperationException("Invalid ban expiry");
   if(pending.Count>=16) throw new InvalidOperationException("Local moderation queue full");
   // Any client-supplied id, instance or expiry is replaced here, and the game has 30 s to
   // acknowledge.
   command.Id=Guid.NewGuid().ToString("D");command.InstanceId=instance;command.Expires=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+30;
   // Keeps at most 128 outcomes by dropping the earliest queued id together with its expiry.
   if(outcomes.Count>=128){var oldest=outcomes.Keys.First();outcomes.Remove(oldest);expiries.Remove(oldest);}
   var outcome=new{command.Id,state="queued",detail="Waiting for game acknowledgement"};
   outcomes[command.Id]=outcome;expiries[command.Id]=command.Expires;
   // A capture restarts the buffer, records for 60 s and keeps the data for seven days.
   if(command.Action=="capture"){capture.Clear();captureBytes=0;captureUntil=DateTime.UtcNow.AddSeconds(60);captureExpires=DateTime.UtcNow.AddDays(7);}
   pending.Enqueue(command);return outcome;
  }
 }
 async Task Run()
 {
  // Each connection gets a 10 s deadline and a 64 KiB request limit. Errors from Handle go back as
  // an error object. Transport failures retry after 100 ms. After stop is cancelled, the exception
  // ends the loop.
  while(!stop.IsCancellationRequested)try{using var server=new NamedPipeServerStream(pipe,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly);await server.WaitForConnectionAsync(stop.Token);using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(10));var request=await Read(server,deadline.Token,65536);object response;try{response=Handle(request);}catch(Exception ex){response=new{error=ex.Message};}await Write(server,response,deadline.Token);}catch(Exception) when(!stop.IsCancellationRequested){await Task.Delay(100,stop.Token);}
 }
 /// <summary>
 /// Frames are a 4-byte length in BitConverter byte order followed by UTF-8 JSON. The root is
 /// cloned because the document is disposed on return.
 /// </summary>
 public static async Task<JsonElement> Read(Stream stream,CancellationToken ct,int maximum=12_582_912){var header=new byte[4];await stream.ReadExactlyAsync(header,ct);var length=BitConverter.ToInt32(header);if(length<2||length>maximum)throw new InvalidDataException("Local response exceeds bound");var body=new byte[length];await stream.ReadExactlyAsync(body,ct);using var document=JsonDocument.Parse(body);return document.RootElement.Clone();}
 public static async Task Write(Stream stream,object value,CancellationToken ct){var bytes=JsonSerializer.SerializeToUtf8Bytes(value,OperationsApi.Json);if(bytes.Length>12_582_912)throw new InvalidDataException("Local message exceeds bound");await stream.WriteAsync(BitConverter.GetBytes(bytes.Length),ct);await stream.WriteAsync(bytes,ct);await stream.FlushAsync(ct);}
 public static async Task<JsonElement> Call(string instance,object body,CancellationToken ct)
 {
  // The instance must be a hyphenated GUID. The pipe name matches the one the constructor builds,
  // and the 10 s timeout covers connecting and the whole exchange.
  if(!Guid.TryParseExact(instance,"D",out _))throw new ArgumentException("Local instance UUID required");using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(10));using var client=new NamedPipeClientStream(".","talrerel-ops-"+instance,PipeDirection.InOut,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly);
  // Turns the worker's error responses back into exceptions.
  await client.ConnectAsync(timeout.Token);await Write(client,body,timeout.Token);var response=await Read(client,timeout.Token);if(response.TryGetProperty("error",out var error))throw new InvalidOperationException(error.GetString());return response;
 }
 /// <summary>
 /// Signals the worker without waiting for it. An IOException while deleting the descriptor is
 /// ignored.
 /// </summary>
 public void Dispose(){stop.Cancel();try{File.Delete(descriptor);}catch(IOException){}}
}
