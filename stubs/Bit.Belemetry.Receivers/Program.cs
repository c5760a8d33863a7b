// Stand-in for the telemetry back ends Bit.Belemetry exports to: an OpenTelemetry collector
// (OTLP/HTTP POST /v1/traces|logs|metrics), Azure Monitor ingestion (POST /v2.1/track) and Sentry
// (POST /api/<project>/envelope/). It listens on 127.0.0.1 (Receivers:Port, default 4318), records
// every request it receives and lists them at GET /received (DELETE /received clears the list).
// POST /fail?count=N&status=503 makes the next N telemetry requests fail with that status and a
// Retry-After of 1 second, so a kept-and-retried send can be watched.

Bit.Belemetry.Receivers.ReceiverApp.Build(args).Run();
