/*
 * Defines what each tool connector provides: a one-shot InvokeAsync returning an InvokeResult,
 * plus default streaming and session-id parsing that implementers may override.
 */
namespace ZaldaDor.Bridge.IdentityAgent {
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
public sealed record InvokeResult(bool Ok,string Text,string? NativeSessionId=null,string? Error=null,bool NeedsInput=false,string? InputPrompt=null);
public interface IAgentConnector{
 string Name{get;}
 SessionOwnership Ownership{get;}
 Task<InvokeResult> InvokeAsync(InvokeRequest req, CancellationToken ct);
 /// <summary>
 /// The default yields exactly one chunk: Text on success, otherwise Error or "(error)".
 /// </summary>
 async IAsyncEnumerable<string> InvokeStreamAsync(InvokeRequest req,[EnumeratorCancellation] CancellationToken ct){var r=await InvokeAsync(req,ct).ConfigureAwait(false);yield return r.Ok?r.Text:(r.Error??"(error)");}
 string? TryParseSessionId(string fullOutput)=>null;}}
