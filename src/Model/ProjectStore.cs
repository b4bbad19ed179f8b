using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace PcbTrace.Model;
