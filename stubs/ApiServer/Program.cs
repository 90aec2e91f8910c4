// A stand-in for the product's mobile API, which can't be had here: see StubServer.
using Lorbetec.Stubs.ApiServer;

StubServer.Create(args).Run();
