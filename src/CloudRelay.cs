/*
 * Keeps this world connected to a relay server over HTTP(S), so that paired worlds can exchange
 * messages, memory snapshots and migrants through it. The constructor loads settings and
 * invitations from a JSON file in the data directory and starts a background worker thread. While
 * the relay is enabled, each worker pass opens a session, re-sends pairings at most every 30
 * seconds, polls for peers and deliveries, and runs the migration handshake, then waits about five
 * seconds. Public calls and the worker share the peer and invitation maps under one lock. A
 * revision counter lets the worker throw away results gathered under older settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
namespace WormWorld {
 public sealed class CloudRelay : IDisposable {
  /// <summary>
  /// gate guards url, accessKey, status, revision, peers and invitations. requestGate is held for a
  /// whole HTTP exchange, so worker and UI requests go out one at a time.
  /// </summary>
  private readonly object gate=new object();
  private readonly object requestGate=new object();
  private readonly string dataDir;
  private readonly LocalServices services;
  private readonly Func<Dictionary<string,object>> snapshot;
  private readonly Func<string,Dictionary<string,object>,Dictionary<string,object>> command;
  /// <summary>
  /// Keyed by the lowercase "D" form of the peer's GUID. ApplyPoll admits at most 32 keys.
  /// </summary>
  private readonly Dictionary<string,Dictionary<string,object>> peers=new Dictionary<string,Dictionary<string,object>>();
  private readonly Dictionary<string,string> invitations=new Dictionary<string,string>();
  private string url="", accessKey="", status="Облако выключено";
  /// <summary>
  /// Volatile because the worker thread and Request's callers test these flags without taking gate.
  /// </summary>
  private volatile bool enabled, disposed;
  /// <summary>
  /// Configure and Dispose increment this. Worker captures it before each pass, and ApplyPoll and
  /// the status updates do nothing if it has changed, so a pass against an old server cannot
  /// overwrite newer state.
  /// </summary>
  private int revision;
  public bool Enabled{get{return enabled;}}
  public string Status{get{lock(gate)return status;}}
  public string Url{get{lock(gate)return url;}}
  /// <summary>
  /// The saved URL is validated again and cut down to scheme, host and port. enabled is restored
  /// only when the file holds a boolean true and the key has at least 32 characters. Invitations
  /// are kept only for parseable GUIDs with 43-character keys, up to 32 of them. Any read or
  /// validation failure leaves the cloud disabled and sets the settings-error status. The thread is
  /// a background thread, so it does not keep the process alive.
  /// </summary>
  public CloudRelay(string directory,LocalServices localServices,Func<Dictionary<string,object>> getSnapshot,Func<string,Dictionary<string,object>,Dictionary<string,object>> executeCommand){dataDir=directory;services=localServices;snapshot=getSnapshot;command=executeCommand;string f=Path.Combine(dataDir,"cloud-relay.json");try{if(File.Exists(f)){var d=LocalServices.Parse(File.ReadAllText(f));url=ValidateUrl(LocalServices.Str(d,"url")).GetLeftPart(UriPartial.Authority);accessKey=LocalServices.Str(d,"accessKey");object o;enabled=d.TryGetValue("enabled",out o)&&o is bool&&(bool)o&&accessKey.Length>=32;var inv=LocalServices.Obj(d,"invitations");foreach(var kv in inv){string v=Convert.ToString(kv.Value);Guid id;if(Guid.TryParse(kv.Key,out id)&&v.Length==43&&invitations.Count<32)invitations[id.ToString("D")]=v;}status=enabled?"Подключение к облачному серверу…":"Облако выключено";}}catch{enabled=false;status="Проверьте настройки облачного сервера";}var t=new Thread(Worker);t.IsBackground=true;t.Start();}
  /// <summary>
  /// Switching off only clears enabled and bumps revision; URL, key and invitations are kept.
  /// Switching on requires a key of 32–256 characters with codes 33–126, so spaces are refused. A
  /// different server authority clears invitations and peers; the same authority keeps them.
  /// ValidateUrl's ArgumentException message is returned as is, and any other failure, such as Save
  /// failing, returns the generic save error.
  /// </summary>
  public string Configure(string address,string serverAccessKey,bool active){if(disposed)return "Сервис закрыт.";try{if(!active){lock(gate){enabled=false;revision++;status="Облако выключено";Save();}return Status;}var uri=ValidateUrl(address);if(string.IsNullOrWhiteSpace(serverAccessKey)||serverAccessKey.Length<32||serverAccessKey.Length>256)return "Ключ сервера должен содержать от 32 до 256 символов.";foreach(char c in serverAccessKey)if(c<33||c>126)return "Ключ сервера должен состоять из печатных ASCII-символов без пробелов.";lock(gate){string u=uri.GetLeftPart(UriPartial.Authority);if(u!=url){invitations.Clear();peers.Clear();}url=u;accessKey=serverAccessKey;enabled=true;revision++;status="Подключение к облачному серверу…";Save();}return "Облако включено. Оба компьютера должны использовать один сервер и его ключ доступа.";}catch(ArgumentException e){return e.Message;}catch{return "Не удалось сохранить настройки облака.";}}
  private static Uri ValidateUrl(string address){Uri u;if(!Uri.TryCreate((address??"").Trim().TrimEnd('/'),UriKind.Absolute,out u)||u.UserInfo.Length>0||u.AbsolutePath!="/"||u.Query.Length>0||u.Fragment.Length>0)throw new ArgumentException("Укажите адрес HTTPS облачного сервера, например https://worms.example.");if(u.Scheme=="http"){IPAddress ip;if(!IPAddress.TryParse(u.Host,out ip)||!IPAddress.IsLoopback(ip))throw new ArgumentException("Облачный сервер требует HTTPS. HTTP разрешён только для теста на 127.0.0.1.");}else if(u.Scheme!="https")throw new ArgumentException("Облачный сервер требует HTTPS.");return u;}
  /// <summary>
  /// Posts the current snapshot so the relay knows this world and its state before other calls.
  /// </summary>
  private Dictionary<string,object> Session(){return Request("/v1/session",new Dictionary<string,object>{{"state",snapshot()}});}
  /// <summary>
  /// Own world ID is rejected. A response containing "error" means the relay refused the pairing.
  /// The trimmed key is stored as an invitation so the worker re-pairs it every 30 seconds, and
  /// peer state from the response is cached only when non-empty. Any exception, including Request
  /// finding the cloud disabled midway, gives the unreachable message.
  /// </summary>
  public string Pair(string idText,string peerKey){if(!enabled)return "Сначала включите облако.";Guid id;if(!Guid.TryParse(idText,out id)||id.ToString("D")==services.WorldId||peerKey==null||peerKey.Trim().Length!=43)return "Укажите ID другого мира и его 43-символьный ключ приглашения.";try{Session();string target=id.ToString("D");var result=Request("/v1/pair",new Dictionary<string,object>{{"targetId",target},{"targetKey",peerKey.Trim()}});if(result.ContainsKey("error"))return "Мир не подключён к этому серверу или ключ приглашения неверен.";lock(gate){if(invitations.Count>=32&&!invitations.ContainsKey(target))return "Лимит: 32 облачных соседа.";invitations[target]=peerKey.Trim();var state=LocalServices.Obj(result,"peer");if(state.Count>0)peers[target]=state;Save();}return "Миры соединены через облако. Входящие порты на компьютерах не нужны.";}catch{return "Сервер недоступен. Проверьте HTTPS, ключ сервера и запущенный мир соседа.";}}
  /// <summary>
  /// Copies each peer dictionary under the lock so callers can enumerate freely; nested values are
  /// still shared.
  /// </summary>
  public List<Dictionary<string,object>> GetPeers(){var list=new List<Dictionary<string,object>>();lock(gate)foreach(var peer in peers.Values)list.Add(new Dictionary<string,object>(peer));return list;}
  /// <summary>
  /// Text must be 1–500 characters and not all whitespace; the speaker gets a default when empty
  /// and is cut to 64 characters.
  /// </summary>
  public string SendMessage(string language,string text,string speaker){if(!enabled)return "Облако выключено.";if(language!="ru"&&language!="en"&&language!="es"&&language!="sah"&&language!="zh")return "Поддерживаемые языки: ru, en, es, sah, zh.";if(string.IsNullOrWhiteSpace(text)||text.Length>500)return "Сообщение должно содержать от 1 до 500 символов.";if(string.IsNullOrEmpty(speaker))speaker="Червячок";if(speaker.Length>64)speaker=speaker.Substring(0,64);return Send("message",new Dictionary<string,object>{{"language",language},{"text",text},{"speaker",speaker}});}
  public string ExchangeMemory(){if(!enabled)return "Облако выключено.";return Send("memory",new Dictionary<string,object>{{"memory",snapshot()}});}
  /// <summary>
  /// Peer IDs are copied under gate and the requests run outside it, so slow HTTP does not block
  /// other callers. A failed or refused send just isn't counted, for example "2 из 3". The loop
  /// stops early once disabled or disposed.
  /// </summary>
  private string Send(string type,Dictionary<string,object> payload){List<string> targets;lock(gate)targets=new List<string>(peers.Keys);int delivered=0;foreach(string id in targets){if(!enabled||disposed)break;try{var response=Request("/v1/send",new Dictionary<string,object>{{"targetId",id},{"type",type},{"payload",payload}});if(!response.ContainsKey("error"))delivered++;}catch{}}return "Передано через облако: "+delivered+" из "+targets.Count+".";}
  /// <summary>
  /// A session error is treated like a network failure. A failed discover is ignored, but a failed
  /// pair request aborts the pass; lastPairing is updated only after all pairings succeed, so
  /// pairing is retried on the next pass. Status is written only if revision is unchanged and the
  /// cloud is still enabled. Sleeping in 100 ms slices lets Dispose end the loop quickly.
  /// </summary>
  private void Worker(){DateTime lastMemory=DateTime.MinValue,lastPairing=DateTime.MinValue;while(!disposed){if(enabled){int local;lock(gate)local=revision;try{var session=Session();if(session.ContainsKey("error"))throw new IOException("Relay authentication failed.");if((DateTime.UtcNow-lastPairing).TotalSeconds>=30){try{Request("/v1/discover",new Dictionary<string,object>());}catch{}Dictionary<string,string> inv;lock(gate)inv=new Dictionary<string,string>(invitations);foreach(KeyValuePair<string,string> p in inv){if(!enabled||disposed)break;Request("/v1/pair",new Dictionary<string,object>{{"targetId",p.Key},{"targetKey",p.Value}});}lastPairing=DateTime.UtcNow;}var poll=Request("/v1/poll",new Dictionary<string,object>());if(poll.ContainsKey("error"))throw new IOException("Relay polling failed.");ApplyPoll(poll,local);ProcessMigrations();if((DateTime.UtcNow-lastMemory).TotalSeconds>=30){ExchangeMemory();lastMemory=DateTime.UtcNow;}lock(gate)if(local==revision&&enabled)status="Облако подключено · соседей: "+peers.Count;}catch{lock(gate)if(local==revision&&enabled)status="Облачный сервер недоступен; повторное подключение";}}for(int i=0;i<50&&!disposed;i++)Thread.Sleep(100);}}
  /// <summary>
  /// Peers are merged under gate, and the merge is skipped entirely if the settings changed. When
  /// an entry arrives with an empty "state", the previously cached state is copied in so that poll
  /// does not erase it. New peers beyond 32 are ignored; peers absent from the poll are never
  /// removed. Deliveries are handled outside the lock, at most 100 per poll. Each is stamped with
  /// the sender ID, remote and internet transport before dispatch; unknown types are skipped and
  /// handler exceptions are swallowed so later deliveries still run.
  /// </summary>
  private void ApplyPoll(Dictionary<string,object> poll,int configured){object o;var ps=poll.TryGetValue("peers",out o)?o as System.Collections.IEnumerable:null;lock(gate){if(configured!=revision||!enabled)return;if(ps!=null)foreach(object entry in ps){Dictionary<string,object> state=entry as Dictionary<string,object>;Guid id;if(state==null||!Guid.TryParse(LocalServices.Str(state,"id"),out id)||id.ToString("D")==services.WorldId)continue;string key=id.ToString("D");Dictionary<string,object> previous;if(peers.TryGetValue(key,out previous)&&LocalServices.Obj(state,"state").Count==0){object cached;if(previous.TryGetValue("state",out cached))state["state"]=cached;}if(peers.Count>=32&&!peers.ContainsKey(key))continue;peers[key]=state;}}System.Collections.IEnumerable ds=poll.TryGetValue("deliveries",out o)?o as System.Collections.IEnumerable:null;if(ds!=null){int processed=0;foreach(object entry in ds){if(disposed||!enabled||configured!=revision)break;if(processed++>=100)break;Dictionary<string,object> d=entry as Dictionary<string,object>;Guid sender;if(d==null||!Guid.TryParse(LocalServices.Str(d,"worldId"),out sender))continue;var payload=LocalServices.Obj(d,"payload");payload["worldId"]=sender.ToString("D");payload["remote"]=true;payload["transport"]="internet";try{if(LocalServices.Str(d,"type")=="message")command("receive_message",payload);else if(LocalServices.Str(d,"type")=="memory")command("receive_memory",payload);}catch{}}}}
  /// <summary>
  /// Works in three stages. Outgoing offers with transport "internet" are forwarded to their target
  /// world. An incoming migrant is acknowledged only when its receipt is persisted and says
  /// accepted or rejected. For completed transfers, the relay is told "done" only after the local
  /// finish or reject command reports ok. Any exception abandons the rest, which is retried on the
  /// next worker pass.
  /// </summary>
  private void ProcessMigrations(){try{var outbox=command("migration_outbox",new Dictionary<string,object>());object o;var offers=outbox.TryGetValue("migrations",out o)?o as System.Collections.IEnumerable:null;if(offers!=null)foreach(object v in offers){var m=v as Dictionary<string,object>;if(m==null||LocalServices.Str(m,"transport")!="internet")continue;Request("/v1/migration_offer",new Dictionary<string,object>{{"targetId",LocalServices.Str(m,"targetWorldId")},{"migration",m}});}var result=Request("/v1/migration_poll",new Dictionary<string,object>());var incoming=result.TryGetValue("incoming",out o)?o as System.Collections.IEnumerable:null;if(incoming!=null)foreach(object v in incoming){var m=v as Dictionary<string,object>;if(m==null)continue;var response=command("receive_migrant",m);var receipt=LocalServices.MigrationReceipt(response);object saved;if(receipt.TryGetValue("persisted",out saved)&&Convert.ToBoolean(saved)&&(LocalServices.Str(receipt,"status")=="accepted"||LocalServices.Str(receipt,"status")=="rejected"))Request("/v1/migration_ack",new Dictionary<string,object>{{"receipt",receipt}});}var completed=result.TryGetValue("completed",out o)?o as System.Collections.IEnumerable:null;if(completed!=null)foreach(object v in completed){var c=v as Dictionary<string,object>;if(c==null)continue;var receipt=LocalServices.Obj(c,"receipt");var outcome=LocalServices.Str(receipt,"status");if(outcome=="accepted"||outcome=="rejected"){var done=command(outcome=="accepted"?"finish_migration":"reject_migration",new Dictionary<string,object>{{"transferId",LocalServices.Str(c,"transferId")},{"receipt",receipt}});if(done.ContainsKey("ok")&&Convert.ToBoolean(done["ok"]))Request("/v1/migration_done",new Dictionary<string,object>{{"transferId",LocalServices.Str(c,"transferId")}});}}}catch{}}
  /// <summary>
  /// url and key are read under gate, and the call throws if disabled, so requests after switching
  /// off or disposing fail at once. worldId is written into the caller's payload dictionary. Bodies
  /// are limited to 524288 bytes and responses to 4194304 bytes, read in 8 KB chunks. Redirects and
  /// proxies are off and both timeouts are 5 s. For HTTP error statuses the response body is still
  /// parsed and returned, which is why callers test for an "error" key; only transport failures
  /// throw.
  /// </summary>
  private Dictionary<string,object> Request(string path,Dictionary<string,object> payload){lock(requestGate){string base_,key;lock(gate){if(!enabled||disposed)throw new IOException("Cloud disabled.");base_=url;key=accessKey;}payload["worldId"]=services.WorldId;byte[] body=Encoding.UTF8.GetBytes(LocalServices.Json(payload));if(body.Length>524288)throw new IOException("Payload exceeds 512 KiB.");ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var request=(HttpWebRequest)WebRequest.Create(new Uri(new Uri(base_),path));request.Method="POST";request.Timeout=5000;request.ReadWriteTimeout=5000;request.AllowAutoRedirect=false;request.Proxy=null;request.ServicePoint.Expect100Continue=false;request.Headers[HttpRequestHeader.Authorization]="Bearer "+services.PeerToken;request.Headers["X-Relay-Access-Key"]=key;request.ContentType="application/json; charset=utf-8";request.ContentLength=body.Length;using(Stream stream=request.GetRequestStream())stream.Write(body,0,body.Length);HttpWebResponse response;try{response=(HttpWebResponse)request.GetResponse();}catch(WebException e){response=e.Response as HttpWebResponse;if(response==null)throw;}using(response)using(Stream stream=response.GetResponseStream())using(MemoryStream buffer=new MemoryStream()){byte[] data=new byte[8192];int n;while((n=stream.Read(data,0,data.Length))>0){if(buffer.Length+n>4194304)throw new IOException("Relay response too large.");buffer.Write(data,0,n);}return LocalServices.Parse(Encoding.UTF8.GetString(buffer.ToArray()));}}}
  /// <summary>
  /// Callers hold gate. Peers are not written; they are rebuilt from polls.
  /// </summary>
  private void Save(){Directory.CreateDirectory(dataDir);File.WriteAllText(Path.Combine(dataDir,"cloud-relay.json"),LocalServices.Json(new Dictionary<string,object>{{"url",url},{"accessKey",accessKey},{"enabled",enabled},{"invitations",invitations}}),Encoding.UTF8);}
  /// <summary>
  /// Does not join the thread: the flags end the worker loop after its current request or sleep
  /// slice, and the revision bump discards any poll result still in flight.
  /// </summary>
  public void Dispose(){lock(gate){disposed=true;enabled=false;revision++;}}
 }
}
