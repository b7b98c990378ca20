// Stand-in for the BookScan sync server: a small working replacement, written from SyncClient.cs and RemoteBook.cs.
// dotnet run --project stubs/SyncServer -- --pasta DIR --porta 5080 --chave KEY --usuario U --senha S
//            [--codigo 123456] [--nome "Nome"] [--admin true] [--projetos "cns|nome|cidade;cns|nome|cidade"]
await SyncServer.Servidor.Criar(args).RunAsync();
