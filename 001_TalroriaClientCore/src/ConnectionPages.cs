/*
 * Builds the complete HTML pages the window shows while it connects, or while the shop server
 * cannot be reached. Offline reads flags from a ConnectionPlan: Paired adds the shop line and the
 * forget button, and CanPair adds the pairing form. Page wraps any body in one document with
 * inline styles and a script. The script sends retry, forget or pair messages through the WebView2
 * chrome.webview.postMessage bridge, and the element ids used in the markup (retry, forget, pair,
 * code, status) must match the ids the script looks up.
 */
using System.Net;

namespace Talroria.ClientCore;

/// <summary>
/// The small screens the window shows while the shop is unreachable or a
/// pairing code is wanted. Full HTML pages.
/// </summary>
public static class ConnectionPages
{
    /// <summary>Shown while connecting; <c>postMessage</c> from the page reaches
    /// the backend (retry, pair, forget).</summary>
    public static string Connecting(string message) =>
        Page($@"<h1>Talroria</h1>
<p role=""status"" aria-live=""polite"">{Enc(message)}</p>");

    /// <summary>The shop cannot be reached (and for a paired PC, neither can the
    /// platform): say so plainly, offer retry, and - when pairing is possible -
    /// a code box.</summary>
    public static string Offline(ConnectionPlan plan)
    {
        // The heading depends only on Paired: a paired PC fails from outside the shop, an unpaired
        // one fails to reach its own server.
        var heading = plan.Paired ? "Cannot connect from outside the shop" : "Cannot reach your Talroria server";
        var body = new System.Text.StringBuilder();
        body.Append($"<h1>{Enc(heading)}</h1>");
        // A null Message falls back to a generic sentence, so the page always explains itself.
        body.Append($"<p>{Enc(plan.Message ?? "Talroria could not connect.")}</p>");
        if (plan.Paired)
        {
            // A blank or whitespace shop name is shown as "the shop" rather than as an empty name.
            var shop = string.IsNullOrWhiteSpace(plan.ShopName) ? "the shop" : plan.ShopName;
            body.Append($"<p class=\"quiet\">This PC is paired with {Enc(shop)} for use outside the shop.</p>");
        }

        // This empty live region is where the script's busy helper writes "Connecting…" or
        // "Removing…". The Connecting page has no such element, so the script checks for it first.
        body.Append("<p id=\"status\" role=\"status\" aria-live=\"polite\" class=\"status\"></p>");
        body.Append("<div class=\"row\"><button id=\"retry\" class=\"primary\" type=\"button\">Try again</button>");
        if (plan.Paired)
        {
            // The script asks for confirmation before it sends the forget action.
            body.Append("<button id=\"forget\" type=\"button\">Remove outside-the-shop access</button>");
        }
        body.Append("</div>");
        // CanPair does not depend on Paired, and the planner can set both: a failed redemption on
        // a PC that still has a stored pairing gives paired true and canPair true.
        if (plan.CanPair)
        {
            body.Append("<hr>");
            // On submit, the script trims the code, does nothing if it is empty, and otherwise
            // sends { action: 'pair', code } and disables every control.
            body.Append(PairForm("Connect from outside the shop", "Connect"));
        }
        return Page(body.ToString());
    }

    /// <summary>
    /// maxlength 14 fits the XXXXX-XXXXX shape with a little slack. The uppercase text-transform
    /// only changes how the code looks, so the script sends the value as typed, apart from
    /// trimming.
    /// </summary>
    private static string PairForm(string heading, string button) =>
        $@"<form id=""pair"" autocomplete=""off"">
  <h2>{Enc(heading)}</h2>
  <p class=""quiet"">At the shop, open Talroria and go to Settings &#9656; Remote &amp; Mobile Access, choose
  &ldquo;Connect a desktop PC&rdquo;, and type the code it shows.</p>
  <div class=""row"">
    <input id=""code"" name=""code"" maxlength=""14"" spellcheck=""false"" aria-label=""Pairing code"" placeholder=""XXXXX-XXXXX"" required>
    <button class=""primary"" type=""submit"">{Enc(button)}</button>
  </div>
</form>";

    /// <summary>
    /// Every caller-supplied string goes through this before it is inserted. HtmlEncode escapes
    /// &lt;, &gt;, &amp; and quotes, so messages and shop names cannot inject markup.
    /// </summary>
    private static string Enc(string text) => WebUtility.HtmlEncode(text);

    /// <summary>
    /// The inner string is inserted without encoding, so callers must encode it first. Braces are
    /// doubled because this is an interpolated string. The script focuses the code box when a
    /// pairing form exists, otherwise the retry button.
    /// </summary>
    private static string Page(string inner) =>
        $@"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>Talroria</title>
<style>
  :root {{ color-scheme: light dark; }}
  body {{ margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center;
         background: Canvas; color: CanvasText; font: 15px/1.5 ""Segoe UI"", system-ui, sans-serif; }}
  main {{ width: min(520px, 92vw); padding: 28px 32px; border-radius: 10px;
         border: 1px solid color-mix(in srgb, CanvasText 20%, Canvas); }}
  h1 {{ font-size: 1.3rem; margin: 0 0 .6rem; }}
  h2 {{ font-size: 1.05rem; margin: 0 0 .4rem; }}
  p {{ margin: .4rem 0; }}
  .quiet {{ color: color-mix(in srgb, CanvasText 70%, Canvas); }}
  .status {{ min-height: 1.4em; color: color-mix(in srgb, CanvasText 70%, Canvas); }}
  hr {{ border: 0; border-top: 1px solid color-mix(in srgb, CanvasText 20%, Canvas); margin: 1.2rem 0; }}
  .row {{ display: flex; gap: .6rem; flex-wrap: wrap; margin-top: .8rem; }}
  button, input {{ font: inherit; padding: .5rem 1rem; border-radius: 6px;
                  border: 1px solid color-mix(in srgb, CanvasText 38%, Canvas); }}
  button {{ background: ButtonFace; color: ButtonText; cursor: pointer; }}
  button.primary {{ background: AccentColor; color: AccentColorText; border-color: AccentColor; }}
  button:disabled, input:disabled {{ opacity: .55; cursor: default; }}
  input {{ background: Field; color: FieldText; width: 13rem; letter-spacing: .12em; text-transform: uppercase; }}
</style>
</head>
<body>
<main>
{inner}
</main>
<script>
  const send = (message) => window.chrome && window.chrome.webview && window.chrome.webview.postMessage(message);
  const busy = (text) => {{
    document.querySelectorAll('button, input').forEach((el) => {{ el.disabled = true; }});
    const status = document.getElementById('status');
    if (status) status.textContent = text;
  }};
  const on = (id, handler) => {{ const el = document.getElementById(id); if (el) el.addEventListener('click', handler); return el; }};
  const retry = on('retry', () => {{ busy('Connecting…'); send({{ action: 'retry' }}); }});
  on('forget', () => {{
    if (confirm('Remove outside-the-shop access from this PC? You can pair it again with a new code.')) {{
      busy('Removing…'); send({{ action: 'forget' }});
    }}
  }});
  const pair = document.getElementById('pair');
  if (pair) {{
    pair.addEventListener('submit', (event) => {{
      event.preventDefault();
      const code = document.getElementById('code').value.trim();
      if (!code) return;
      busy('Connecting…'); send({{ action: 'pair', code }});
    }});
    document.getElementById('code').focus();
  }} else if (retry) {{ retry.focus(); }}
</script>
</body>
</html>";
}
