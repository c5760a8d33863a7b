/*
 * Selects the OTLP transport: HTTP with protobuf or JSON bodies, or gRPC.
 */
namespace Bit.Belemetry;

public enum BelemetryOtlpProtocol
{

    HttpProtobuf,
    HttpJson,

    Grpc
}
