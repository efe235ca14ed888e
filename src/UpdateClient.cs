/*
 * Drives a firmware update of a networked device over HTTP from the command line. Main checks the
 * arguments and builds a client, whose start method runs a fixed sequence. First a status GET also
 * checks the server's name for the chosen model. Then a POST of a JSON manifest, giving each
 * firmware file's size and SHA-256 hash, opens a session; four file uploads follow, and a DELETE
 * closes the session. Firmware files are found by wildcard search in folders beside the
 * executable, and any failed step or exception ends the run with -1, while success returns 0.
 */
using System;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Diagnostics;

namespace UpdateClient
{
    class UpdateClient
    {
        /// <summary>
        /// The base address is plain HTTP on this port, joined to the host in the constructor;
        /// status, session and firmware are paths appended to it.
        /// </summary>
        public const string port = "8080";
        public const string status = "/status.json";
        public const string update = "/update";
        public const string session = "/update/session";
        public const string firmware = "/update/firmwares";
        /// <summary>
        /// Folder and file-name fragments used as wildcard patterns by getFilePath; WRIES selects
        /// the Ri2000_updater folder and RIES the Ri1000_updater one.
        /// </summary>
        public const string cmp_ri2000_folder = "Ri2000_updater";
        public const string cmp_ri1000_folder = "Ri1000_updater";
        public const string cmp_ctl_folder = "CTL";
        public const string cmp_ctl1 = "1st_encrypted";
        public const string cmp_ctl2 = "2nd_encrypted";
        public const string cmp_gib = ".apk";
        public const string cmp_scb = ".bin";
        /// <summary>
        /// These two model codes are the only values Main accepts as the third argument.
        /// </summary>
        public const string cmp_ries = "RIES";
        public const string cmp_wries = "WRIES";
        private string serverIP;
        private string model;
        private string uri;

        static int Main( string[] args )
        {
            string messenge = "";
            // Joins the arguments, each followed by a space, only for the trace line; it runs
            // before validation, so rejected calls are still logged.
            for ( int i=0; i<args.Length; i++ ) messenge += args[i] + " ";
            Trace.Write( "Argument : " + messenge );

            // Expected form is <host> /m <model>, with model WRIES or RIES; anything else returns
            // -1 without touching the network.
            if ( args.Length != 3 )
            {
                Trace.Write( "Argument error" );
                return -1;
            }
            else if ( !args[1].Equals( "/m" ) )
            {
                Trace.Write( "Argument error : /m" );
                return -1;
            }
            else if ( !args[2].Equals( cmp_wries ) && !args[2].Equals( cmp_ries ) )
            {
                Trace.Write( "Argument error : Machine Code" );
                return -1;
            }
            UpdateClient client = new UpdateClient( args[0], args[2] );
            // The value returned by start becomes the process exit code.
            return client.start();
        }

        private UpdateClient( string IP, string model )
        {
            this.serverIP = IP;
            this.model = model;
            this.uri = "http://" + this.serverIP + ":" + port;
        }

        private int start()
        {
            string filePath = "";
            try
            {
                Trace.Write( "start" );
                // getStatus returns -1 only when the server name does not match the model, so any
                // other status code passes this check.
                if ( getStatus( uri + status, model ) == -1 ) return -1;
                JObject json1;
                // The manifest is built before the session is opened, so a missing file stops the
                // run before any session is requested.
                if ( ( json1 = makeJson( model ) ) == null ) return -1;
                // The session must answer 201 Created before any upload is attempted.
                if ( postJson( uri + session, json1 ) != 201 ) return -1;

                Trace.Write( "CTL1" );
                // Each file is looked up again rather than reused from makeJson; with an unchanged
                // folder the same wildcard search returns the same path, so the uploaded file
                // matches its declared size and hash.
                if ( ( filePath = getFilePath( model, cmp_ctl_folder, cmp_ctl1) ).Equals( "" ) ) return -1;
                if ( postFile( uri + firmware + "/engine1.ctl", filePath ) != 201 ) return -1;
                Trace.Write( "CTL2" );
                if ( ( filePath = getFilePath( model, cmp_ctl_folder, cmp_ctl2) ).Equals( "" ) ) return -1;
                if ( postFile( uri + firmware + "/engine2.ctl", filePath ) != 201 ) return -1;
                Trace.Write( "APP" );
                if ( ( filePath = getFilePath( model, null, cmp_gib ) ).Equals( "" ) ) return -1;
                if ( postFile( uri + firmware + "/gib.apk", filePath ) != 201 ) return -1;
                Trace.Write( "SCB" );
                if ( ( filePath = getFilePath( model, null, cmp_scb ) ).Equals( "" ) ) return -1;
                if ( postFile( uri + firmware + "/scb.bin", filePath ) != 201 ) return -1;

                // Closing the session is reached only after all four uploads succeeded, and it
                // must answer 200.
                if ( delete( uri + session ) != 200 ) return -1;
            }
            catch (System.Net.Sockets.SocketException )
            {
                Trace.Write("Connection failure with server");
                return -1;
            }
            catch ( Exception e )
            {
                // GetResponse throws WebException for error status codes, so rejected requests end
                // up here and their exception text is logged.
                Trace.Write(e.ToString());
                return -1;
            }
            Trace.Write("Normal shutdown");
            return 0;
        }

        private int delete(string uri)
        {
            Trace.Write("delete()");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "DELETE";
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            int status = (int)response.StatusCode;
            response.Close();
            return status;
        }

        private JObject makeJson( string model )
        {
            Trace.Write("makeJson()");
            // Each of the four entries follows the same pattern: resolve the file, return null if
            // it is absent, then record its byte length and hash.
            string filePath = getFilePath(model, cmp_ctl_folder, cmp_ctl1);
            if ( filePath.Length == 0 )
            {
                Trace.Write("ctl1 firmware not found");
                return null;
            }
            //ctl1
            JObject ctl1=new JObject();                
            ctl1.Add( "Size", new System.IO.FileInfo( filePath ).Length );
            ctl1.Add( "Hash", GetChecksum( filePath ) );

            filePath = getFilePath(model, cmp_ctl_folder, cmp_ctl2);
            if ( filePath.Length == 0 )
            {
                Trace.Write("ctl2 firmware not found");
                return null;
            }
            //ctl2
            JObject ctl2 = new JObject();
            ctl2.Add( "Size", new System.IO.FileInfo( filePath ).Length );
            ctl2.Add( "Hash", GetChecksum( filePath ) );


            filePath = getFilePath(model, null, cmp_gib );
            if ( filePath.Length == 0 )
            {
                Trace.Write("gib apk not found");
                return null;
            }
            JObject gib = new JObject();
            gib.Add( "Size", new System.IO.FileInfo( filePath ).Length );
            gib.Add( "Hash", GetChecksum( filePath ) );

            filePath = getFilePath(model, null, cmp_scb);
            if ( filePath.Length == 0 )
            {
                Trace.Write("scb firmware not found");
                return null;
            }
            //scb
            JObject scb = new JObject();
            scb.Add( "Size", new System.IO.FileInfo( filePath ).Length );
            scb.Add( "Hash", GetChecksum( filePath ) );


            // The result looks like {"engine1.ctl":{"Size":...,"Hash":"..."}, ...}, keyed by the
            // same names that start uses as upload paths.
            JObject services = new JObject();
            services.Add( "engine1.ctl", ctl1 );
            services.Add( "engine2.ctl", ctl2 );
            services.Add( "gib.apk", gib );
            services.Add( "scb.bin", scb );

            return services;
        }

        public string GetChecksum( string filePath )
        {
            Trace.Write("GetChecksum()");
            // A missing file gives null rather than an exception; here callers pass only paths
            // that getFilePath has just found.
            if ( !System.IO.File.Exists( filePath ) )
                return null;

            // using の中で宣言した変数は，using が終了するときに破棄される
            using ( FileStream fileStream = System.IO.File.OpenRead( filePath ) )
            {
                // ハッシュ値を算出するオブジェクトを作成する
                SHA256Managed sha256 = new SHA256Managed();

                // 上記のオブジェクトのハッシュ値を算出する
                // ※ ComputeHash はメソッドのオーバーロードであり，Stream のオブジェクトのほかバイト配列もサポートされている
                byte[] hashValue = sha256.ComputeHash( fileStream );

                // BitConverter gives uppercase pairs separated by dashes, e.g. bytes 0xAB 0x01
                // become "AB-01", which this turns into "ab01"; a SHA-256 digest yields 64
                // lowercase hex characters.
                string checksum = BitConverter.ToString( hashValue ).Replace( "-", string.Empty ).ToLower();

                return checksum;
            }
        }

        private string getLastFolderName( string path, string option )
        {
            Trace.Write("getLastFolderName()");
            string[] dirArray = null;
            // The option is wrapped in wildcards, so "CTL" matches any subfolder whose name
            // contains it.
            dirArray = System.IO.Directory.GetDirectories( path, ( "*" + option + "*" ) );
            if ( dirArray.Length==0 )
            {
                Trace.Write("Path : " + path );
                Trace.Write("Folder not found." );
                return null;
            }
            // When several folders match, the last entry of the returned array is taken.
            return dirArray[dirArray.Length-1];//subfolder
        }

        private string getFilePath( string model, string folderName, string check  )
        {
            Trace.Write("getFilePath()");
            string lastFolderName = null;
            // The search starts in the folder of the running executable; GetDirectoryName gives an
            // empty string when the path has no folder part, so the working directory is used
            // instead.
            string current = System.IO.Path.GetDirectoryName( Environment.GetCommandLineArgs()[0] );
            if ( current.Equals("") ) current = Environment.CurrentDirectory;
            Trace.Write("Path : " + current );
            // For WRIES with folderName CTL and check 1st_encrypted, the search goes from current
            // to *Ri2000_updater* to *CTL* to a file matching *1st_encrypted*; with folderName
            // null the file is searched directly in the model folder.
            if ( model.Equals( cmp_wries ) ) lastFolderName = getLastFolderName(current, cmp_ri2000_folder );
            if ( model.Equals( cmp_ries ) ) lastFolderName = getLastFolderName(current, cmp_ri1000_folder );
            // If a folder search returned null, the next directory call throws on the null path,
            // and start turns that exception into -1.
            if ( folderName != null ) lastFolderName = getLastFolderName( lastFolderName, folderName );

            DirectoryInfo d = new DirectoryInfo( lastFolderName );
            // Extension fragments also get wildcards on both sides, so ".apk" matches any name
            // containing .apk; the last match is returned, and an empty string signals none.
            FileInfo[] files = d.GetFiles( ("*" + check) + "*" );
            if ( files.Length == 0 )
            {
                Trace.Write("File not found." );
                return "";
            }
            Trace.Write( "folder path : " + files[files.Length-1].FullName  );
            return files[files.Length-1].FullName;
        }

        private int getStatus(string uri, string model)
        {
            Trace.Write("getStatus()");
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
            request.Method = "GET";

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // Each model code has its own expected Server header value; a mismatch returns -1
            // before the status code is read.
            if ( ( model.Equals( cmp_wries ) && !response.Server.Equals( "Ralvirix Ri-2000" ) ) 
                || ( model.Equals( cmp_ries ) && !response.Server.Equals( "Ralvirix Ri-1000" ) ) )
            {
                Trace.Write("Server Name not match");
                response.Close();
                return -1;
            }
            int status = (int)response.StatusCode;
            response.Close();
            return status;
        }

        private int postJson(string uri, JObject json)
        {
            Trace.Write("postJson");
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create( uri);
            request.Method = "POST";
            // ContentLength must be the UTF-8 byte count, not the character count, and it must be
            // set before the request stream is opened.
            byte[] buffer = Encoding.UTF8.GetBytes(json.ToString());
            request.ContentLength = buffer.Length;
            System.IO.Stream sr = request.GetRequestStream();
            sr.Write(buffer, 0, buffer.Length);
            sr.Close();
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            int status = (int)response.StatusCode;
            response.Close();
            return status;
        }

        private int postFile(string uri, string filePath)
        {
            Trace.Write("postFile");
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
            request.Method = "POST";
            BinaryReader reader = new BinaryReader(System.IO.File.Open(filePath, System.IO.FileMode.Open));
            long fileLength = new System.IO.FileInfo(filePath).Length;
            // The file is streamed in 4096-byte chunks, so a 10000-byte file is sent as 4096, 4096
            // and 1808 bytes, totalling the declared ContentLength.
            byte[] buffer = new byte[4096];
            request.ContentLength = fileLength; //ファイルサイズを指定
            int readLen;
            //送信するファイルをストリームにコピー
            System.IO.Stream sr = request.GetRequestStream();
            while ((readLen = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                sr.Write(buffer, 0, readLen);
            }
            sr.Close();
            reader.Close();
            // The response is read only after the request stream is closed, which completes the
            // body.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            int status = (int)response.StatusCode;
            response.Close();
            return status;
        }       
    }        
}
