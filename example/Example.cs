using System;

namespace DrunLauncher {
    /// <summary>
    /// The library's example: refreshes the session lease and installs the Beta build, as the launcher does.
    /// Arguments: the cloud's address, the game directory, the hwid and an optional session token.
    /// </summary>
    static class Example {
        static int Main(string[] args){
            if(args.Length<3){Console.WriteLine("Использование: Example.exe <адрес облака> <папка игры> <hwid> [токен сессии]");return 2;}
            CloudClient.BaseAddress=new Uri(args[0]);if(args.Length>3)CloudClient.SessionToken=args[3];int failed=0;
            try{BetaDelivery.RefreshLease(args[2]);Console.WriteLine("Сессия обновлена");}
            catch(Exception e){Console.WriteLine("Сессия: "+e.Message);failed=1;}
            try{var build=BetaDelivery.EnsureClient(args[1],()=>false,delegate(long done,long total){Console.WriteLine("Загружено "+done+" из "+total);});Console.WriteLine("Установлена версия "+build.Version);}
            catch(Exception e){Console.WriteLine("Установка: "+e.Message);failed=1;}
            return failed;
        }
    }
}
