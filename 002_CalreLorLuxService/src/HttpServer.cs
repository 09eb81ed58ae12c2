/*
 * Serves a local HTTP endpoint on the loopback address with three routes: a WebSocket connection
 * that exchanges messages through a WebSocketSession, a multipart JPEG live stream, and a single
 * camera image, both for a device chosen by serial number. The constructor fixes the port and the
 * allowed browser origin. Start opens an HttpListener and runs a background accept loop that hands
 * each request to its own task. The shared _isActive flag ties these loops together: Stop clears
 * it, which ends the accept loop, and every open WebSocket and live stream loop leaves at its next
 * check.
 */
using System;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CalreLor.LuxService.Messages;
using Logging.Interfaces;
using Util;

namespace CalreLor.LuxService
{
    using System.IO;
    using System.Net;
    using CalreLor.LuxService.Services;
    using ServerAccess.Interfaces;

    public class HttpServer : IDisposable
    {
        /// <summary>
        /// The listener is registered for this base path plus a trailing slash. Each route below is
        /// matched against the request's whole local path, ignoring case.
        /// </summary>
        private const string EndpointBase = "/luxservice";
        private const string EndpointWebSocket = "/luxservice";
        private const string EndpointLiveStream = "/luxservice/live";
        private const string EndpointLastLive = "/luxservice/lastlive";

        /// <summary>
        /// Used when the application information reports port 0, meaning no port was configured.
        /// </summary>
        private const UInt16 PreferredPort = 3333;

        private readonly ILogger _logger;
        /// <summary>
        /// Built from the IPv4 loopback address, the chosen port and EndpointBase plus a trailing
        /// slash; this exact string becomes the listener prefix in Start.
        /// </summary>
        private readonly Uri _endpointUri;
        /// <summary>
        /// Holds the scheme, host and port of the configured server's URL, with no path. It is null
        /// when that URL is missing or not absolute, and then every request that carries an Origin
        /// header counts as another site.
        /// </summary>
        private readonly String _allowedOrigin;
        private readonly MessageProcessingService _messageProcessingService;
        private readonly MessageSerializer _messageSerializer;
        /// <summary>
        /// Serializes Start and Stop so that only one of them replaces or stops the listener at a
        /// time.
        /// </summary>
        private readonly Object _lock = new Object();

        private HttpListener _httpListener;
        /// <summary>
        /// Read without locking by the accept loop, every WebSocket receive loop and every live
        /// stream loop; clearing it ends all of them at their next check.
        /// </summary>
        private Boolean _isActive;
        private Boolean _isDisposed;

        public HttpServer(
            MessageProcessingService messageProcessingService,
            MessageSerializer messageSerializer,
            IApplicationInformation applicationInformation,
            IHostConfig hostConfig,
            ILogger logger)
        {
            this._messageProcessingService = messageProcessingService ?? throw new ArgumentNullException(nameof(messageProcessingService));
            this._messageSerializer = messageSerializer ?? throw new ArgumentNullException(nameof(messageSerializer));
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));

            if (applicationInformation == null)
            {
                throw new ArgumentNullException(nameof(applicationInformation));
            }

            var preferredPort = applicationInformation.GetWebSocketPort();
            if (preferredPort == 0)
            {
                preferredPort = PreferredPort;
            }

            // The service only runs on exactly the requested port. If the port returned differs,
            // construction throws, and the container resolve in LuxService.Start fails with it.
            var portInUse = Network.FindFreeTcpPort(preferredPort);
            if (preferredPort != portInUse)
            {
                throw new NotSupportedException($"Requested port {preferredPort} is not available, first free port is {portInUse}");
            }

            this._endpointUri = new Uri($"http://{IPAddress.Loopback}:{preferredPort}{EndpointBase}/");
            // Browsers may use the service only from the pages of the configured server.
            this._allowedOrigin = Uri.TryCreate(hostConfig?.Url, UriKind.Absolute, out var serverUri)
                ? serverUri.GetLeftPart(UriPartial.Authority)
                : null;
            logger.Info($"HTTP Server listening on: {this._endpointUri.AbsoluteUri}");
        }

        public void Start()
        {
            lock (this._lock)
            {
                // Stops and closes a listener left over from an earlier Start before a new one is
                // created for the same prefix.
                StopInternal();

                var listener = new HttpListener();
                listener.Prefixes.Add(this._endpointUri.AbsoluteUri);
                // If the listener cannot start, the exception leaves Start before _isActive is
                // set, so no accept loop is launched.
                listener.Start();

                this._logger.Info("Live Stream server HTTP Listener active, waiting for incoming requests");

                this._httpListener = listener;
                this._isActive = true;
                // The accept loop runs on a pool thread because GetContext blocks until a request
                // arrives. It captures the local listener, so a later change of the field does not
                // redirect this loop.
                Task.Run(() =>
                {
                    while (this._isActive)
                    {
                        try
                        {
                            // Stopping or closing the listener makes this blocking call throw
                            // HttpListenerException, which is how the loop wakes up and ends.
                            var context = listener.GetContext();
                            // Only an upgrade request to the exact base path counts as a WebSocket
                            // connection; a plain request to that path falls through to the 404
                            // below.
                            if (context.Request.IsWebSocketRequest &&
                                String.Compare(context.Request.Url.LocalPath, EndpointWebSocket,
                                    StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                // A page of another site is refused
                                if (this.IsOtherSite(context.Request))
                                {
                                    // Answered with 403 and closed without accepting the upgrade.
                                    context.Response.StatusCode = (int) HttpStatusCode.Forbidden;
                                    context.Response.Close();
                                    continue;
                                }

                                // Accept this connection
                                Task.Run(async () => await this.ProcessWebSocketRequest(context));
                                // Each route is handled on its own task so the loop can return to
                                // GetContext at once; continue skips the 404 handling.
                                continue;
                            }

                            // The live stream and last image routes check no origin here;
                            // AllowOrigin later decides only whether a browser page may read the
                            // response.
                            if (String.Compare(context.Request.Url.LocalPath, EndpointLiveStream,
                                    StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                Task.Run(async () => await this.ProcessLiveStreamRequest(context));
                                continue;
                            }

                            if (String.Compare(context.Request.Url.LocalPath, EndpointLastLive,
                                    StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                Task.Run(() => this.ProcessLastLiveRequest(context));
                                continue;
                            }

                            // If we get here then this is not a WebSocket request or there's an error
                            context.Response.StatusCode = (int) HttpStatusCode.NotFound;
                            context.Response.Close();
                        }
                        catch (HttpListenerException httpListenerException)
                        {
                            this._logger.Info(
                                $"Live Stream server HTTP Listener aborted (Code {httpListenerException.ErrorCode})");
                            // Ends this loop, and through the shared flag also the session and
                            // stream loops that read it.
                            this._isActive = false;
                        }
                    }

                    this._logger.Info("Live Stream server inactive");
                });
            }
        }

        public void Stop()
        {
            lock (this._lock)
            {
                StopInternal();
            }
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    ((IDisposable)this._httpListener)?.Dispose();

                    // Free MessageProcessingService
                    this._messageProcessingService.Dispose();
                }

                this._isDisposed = true;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs one WebSocket connection from upgrade to close. Outgoing messages come from the
        /// session through Send, incoming frames are joined into whole messages and passed to the
        /// session, and the session and socket are disposed when the loop ends.
        /// </summary>
        private async Task ProcessWebSocketRequest(HttpListenerContext context)
        {
            var webSocketContext = await context.AcceptWebSocketAsync(subProtocol: null);
            using var webSocket = webSocketContext.WebSocket;
            // One send at a time: each send starts when the one before it has ended.
            var sending = Task.CompletedTask;
            // Called from the session's subscription, possibly on other threads. The lock guards
            // the read and replace of sending. Chaining each SendAsync onto the previous task
            // keeps at most one send running, as a WebSocket allows only one outstanding send. The
            // data delegate runs only when its turn comes, so text is encoded just before it is
            // sent.
            void Send(Func<Byte[]> data, WebSocketMessageType messageType)
            {
                lock (webSocket)
                {
                    sending = sending.ContinueWith(_ => webSocket.SendAsync(
                        new ArraySegment<Byte>(data()),
                        messageType,
                        true,
                        System.Threading.CancellationToken.None)).Unwrap();
                }
            }

            // Text payloads are UTF-8 encoded and sent as text frames; binary payloads are copied
            // to an array and sent as binary frames, each as one complete message.
            var webSocketSession = new WebSocketSession(this._messageSerializer,
                text => Send(() => System.Text.Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text),
                bin => Send(() => bin.ToArray(), WebSocketMessageType.Binary));

            // Disposing the session at the end, by any path, unsubscribes it and announces the
            // session's end; after a Close frame this second dispose does nothing.
            using (webSocketSession)
            {
                this._logger.Info($"Accepted WebSocket connection. Session ID: {webSocketSession.SessionId}");
                // Reused for every receive; each received chunk is copied into message straight
                // away.
                var rcvBuffer = new ArraySegment<Byte>(new Byte[1024]);
                // A message longer than the buffer arrives in several parts
                var message = new MemoryStream();

                try
                {
                    // Ends when the socket is no longer open, as after the close handshake below,
                    // or when Stop clears _isActive; a receive already waiting is not interrupted
                    // by the flag.
                    while (webSocket.State == WebSocketState.Open && this._isActive)
                    {
                        var rcvResult = await webSocket.ReceiveAsync(
                            rcvBuffer,
                            System.Threading.CancellationToken.None);
                        // Example: a 2500-byte text message may arrive as 1024, 1024 and 452
                        // bytes, and only the last receive has EndOfMessage set, so the parts are
                        // joined here first.
                        message.Write(rcvBuffer.Array, 0, rcvResult.Count);

                        if (rcvResult.EndOfMessage)
                        {
                            switch (rcvResult.MessageType)
                            {
                                // The peer started the close handshake; answering with CloseAsync
                                // changes the socket state, so the loop ends after this pass.
                                case WebSocketMessageType.Close:
                                    await webSocket.CloseAsync(
                                        WebSocketCloseStatus.NormalClosure,
                                        String.Empty,
                                        System.Threading.CancellationToken.None);
                                    this._logger.Info(
                                        $"Closing WebSocket connection. Session ID: {webSocketSession.SessionId}");
                                    webSocketSession.Close();
                                    break;

                                case WebSocketMessageType.Text:
                                    // Text Message
                                    webSocketSession.ReceiveText(System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (Int32) message.Length));
                                    break;

                                case WebSocketMessageType.Binary:
                                    // Binary Message
                                    webSocketSession.ReceiveBinary(new ReadOnlyMemory<Byte>(message.ToArray()));
                                    break;
                            }

                            // Resets the length but keeps the capacity, ready for the next
                            // message.
                            message.SetLength(0);
                        }

                        // Clear all buffers
                        Array.Clear(rcvBuffer.Array, rcvBuffer.Offset, rcvBuffer.Count);
                    }
                }
                catch (WebSocketException wsEx)
                {
                    // A broken connection ends the loop here; the using blocks still dispose the
                    // session and the socket.
                    this._logger.Warn(wsEx,
                        $"WebSocket connection terminated. Session ID: {webSocketSession.SessionId}");
                }
            }
        }

        /// <summary>
        /// Answers with the next image the device's camera stream produces, as a single JPEG
        /// response; an unknown or missing serial number gets 400.
        /// </summary>
        private void ProcessLastLiveRequest(HttpListenerContext context)
        {
            this._logger.Info("Client requested last live image");
            
            var response = context.Response;
            var serialNumber = context.Request.QueryString.Get("serialNumber");
            // The query value is passed on unchecked and may be null when the parameter is absent;
            // a null processor leads to the 400 below.
            var deviceProcessor = this._messageProcessingService.GetDeviceProcessor(serialNumber);

            if (deviceProcessor == null)
            {
                response.StatusCode = (int) HttpStatusCode.BadRequest;
                response.Close();
                return;
            }
            
            // All headers are set before the body is written, because HttpListener sends them with
            // the first write.
            response.ContentType = "image/jpeg";
            response.StatusCode = (int) HttpStatusCode.OK;
            response.AddHeader("Connection","close");
            response.AddHeader("Cache-Control", "no-cache");
            response.AddHeader("Pragma", "no-cache");
            this.AllowOrigin(context);
            
            var stream = response.OutputStream;

            try
            {
                // Blocks this task until the observable produces one image. If it completes with
                // none, Wait throws, the catch logs it, and the response is closed with status 200
                // and no body.
                var image = deviceProcessor.CameraStreamManager.CameraImage.Take(1).Wait();
                Task.Delay(5000);
                if (image != null)
                {
                    using (var ms = new MemoryStream(image))
                    {
                        // Set before the first write, since the headers are fixed at that point.
                        response.ContentLength64 = ms.Length;
                        ms.WriteTo(stream);
                    }
                }
            }
            catch
            {
                this._logger.Info("Unable to provide last live image");
            }

            // Sends and closes the response on success, after a failed wait and when the image is
            // null.
            response.Close();
        }

        /// <summary>
        /// Streams a device's camera as multipart/x-mixed-replace, where each part replaces the
        /// previous image in the client; runs until a write fails or Stop clears _isActive.
        /// </summary>
        private async Task ProcessLiveStreamRequest(HttpListenerContext context)
        {
            var response = context.Response;
            var serialNumber = context.Request.QueryString.Get("serialNumber");
            var deviceProcessor = this._messageProcessingService.GetDeviceProcessor(serialNumber);

            if (deviceProcessor == null)
            {
                response.StatusCode = (int) HttpStatusCode.BadRequest;
                response.Close();
                return;
            }

            this._logger.Info("Client connected to Live Stream");
            
            // The boundary named here must match the --framebound lines written before each part.
            response.ContentType = "multipart/x-mixed-replace; boundary=framebound";
            response.StatusCode = (int) HttpStatusCode.OK;
            response.AddHeader("Connection","close");
            response.AddHeader("Cache-Control", "no-cache");
            response.AddHeader("Pragma", "no-cache");
            this.AllowOrigin(context);

            var stream = response.OutputStream;

            Byte[] prevStreamedImage = null;

            Byte[] latestImage = null;
            
            // The subscription only records the newest image and the loop below decides what to
            // send, so frames arriving faster than the loop are skipped and only the latest is
            // written.
            var sub = deviceProcessor.CameraStreamManager.CameraImage.Subscribe(img => latestImage = img);
            
            while (this._isActive)
            {
                try
                {
                    var cameraImage = latestImage;
                    // Compares array references, not contents: a new array counts as a new frame,
                    // and the same array is never written twice in a row.
                    if (cameraImage != null && cameraImage != prevStreamedImage)
                    {
                        using (var ms = new MemoryStream(cameraImage))
                        {
                            // Each part is the boundary line, its own content type and length, a
                            // blank line, the JPEG bytes and a closing CRLF.
                            await WriteAsync(stream,
                                $"--framebound\r\nContent-Type: image/jpeg\r\n" +
                                $"Content-Length: {ms.Length}\r\n" +
                                $"\r\n");

                            ms.WriteTo(stream);

                            await WriteAsync(stream, "\r\n");

                            prevStreamedImage = cameraImage;
                        }
                    }

                    // Polling interval; it limits how often a new frame can be written.
                    await Task.Delay(10);
                }
                catch
                {
                    // A failed write, as when the client has gone, throws and ends the stream.
                    this._logger.Info("Client disconnected from Live Stream");
                    break;
                }
            }

            // The subscription ends before the response is aborted, so no further images are
            // recorded for this connection.
            sub.Dispose();
            response.Abort();
        }

        /// <summary>
        /// Acts only on a listener that is still listening, so a second call or a call before Start
        /// does nothing. The listener is stopped before the flag is cleared and the listener
        /// closed; both public callers hold _lock.
        /// </summary>
        private void StopInternal()
        {
            if (this._httpListener != null && this._httpListener.IsListening)
            {
                this._httpListener.Stop();
                this._isActive = false;
                this._httpListener.Close();
            }
        }

        /// <summary>
        /// True for a browser page of another site than the configured server; clients that are no
        /// browser send no origin.
        /// </summary>
        private Boolean IsOtherSite(HttpListenerRequest request)
        {
            // Compared with the stored scheme, host and port, ignoring case; with a null allowed
            // origin every non-null Origin is another site.
            var origin = request.Headers["Origin"];
            return origin != null && !String.Equals(origin, this._allowedOrigin, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lets the pages of the configured server read the response; other sites get no CORS header.
        /// </summary>
        private void AllowOrigin(HttpListenerContext context)
        {
            // Requests without an Origin header and pages of other sites get no header; a matching
            // origin is echoed back as sent.
            if (context.Request.Headers["Origin"] != null && !this.IsOtherSite(context.Request))
            {
                context.Response.AddHeader("Access-Control-Allow-Origin", context.Request.Headers["Origin"]);
            }
        }

        private static Task WriteAsync(Stream webStream, String text)
        {
            // ASCII is enough because only boundary and header lines go through here; image bytes
            // are written to the stream directly.
            var data = System.Text.Encoding.ASCII.GetBytes(text);
            return webStream.WriteAsync(data, 0, data.Length);
        }

        #endregion
    }
}
