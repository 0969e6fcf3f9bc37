// LaTeX → MathML for NodeMathJaxFallbackService (the Node fallback of the Markdown → Word export
// when the WebView2 renderer is not running). Reads a JSON array of LaTeX strings on stdin and
// writes a JSON array of MathML strings, null where a formula fails. Uses the npm package temml,
// which the service installs next to this script. A failure of the whole run is reported on
// stderr with the MATHJAX_ERR marker.
let temml;
try {
  temml = require('temml');
} catch (e) {
  process.stderr.write('MATHJAX_ERR temml not installed: ' + e.message);
  process.exit(1);
}

let input = '';
process.stdin.setEncoding('utf8');
process.stdin.on('data', chunk => { input += chunk; });
process.stdin.on('end', () => {
  let formulas;
  try {
    formulas = JSON.parse(input);
  } catch (e) {
    process.stderr.write('MATHJAX_ERR bad input: ' + e.message);
    process.exit(1);
  }
  const out = formulas.map(tex => {
    try {
      return temml.renderToString(String(tex), { displayMode: false, throwOnError: true });
    } catch (e) {
      return null;
    }
  });
  process.stdout.write(JSON.stringify(out));
});
