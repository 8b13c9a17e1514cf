// Stand-in for the bundled Node.js server, which is another program: it prints one JSON line with
// what the launcher handed it (the arguments after the script, APP_DIR, APP_EXE and its working
// directory), then ends.
console.log(JSON.stringify({
  args: process.argv.slice(2),
  appDir: process.env.APP_DIR,
  appExe: process.env.APP_EXE,
  cwd: process.cwd()
}));
