// Stand-in for the program's own back end: every route the desktop program calls, with in-memory
// state and the seed data in seed.json. It is not the real service. Sign-in, licence, billing and
// email are stand-ins too: see StandInState.
using NorroRex.ApiServer;

StandInServer.Build(args).Run();
