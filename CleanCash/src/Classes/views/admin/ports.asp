<html><head><title><%= Title %></title></head><body>
<h1><%= Title %></h1>
<p><a href="/admin">Start</a></p>
<table border="1"><tr><th>Port</th><th>Speed</th><th>Flow control</th><th></th></tr>
<% foreach (CleanCash.Classes.Config.PortElement port in ports) { %><tr><td><%= port.Port %></td><td><%= port.Speed %></td><td><%= port.FlowControl %></td>
<td><form method="post" action="/admin/ports"><input type="hidden" name="port" value="<%= port.Port %>"><input type="submit" name="action" value="Delete"></form></td></tr>
<% } %></table>
<p>Detected ports: <%= string.Join(", ", Controller.GetDetectedPorts()) %><br>Ports on this system: <%= string.Join(", ", Controller.GetConfigurablePorts()) %></p>
<h2>Add a port</h2>
<form method="post" action="/admin/ports">
Port <input name="port"> Speed <input name="speed"> Flow control <select name="flowcontrol"><option>None</option><option>RtsCts</option><option>DtrDsr</option></select>
<input type="submit" name="action" value="Add">
</form>
<h2>Options</h2>
<form method="post" action="/admin/ports">
<input type="hidden" name="action" value="options"><input type="checkbox" name="autodetect" value="on"<%= autoDetect ? " checked" : "" %>> Auto-detect ports
<input type="submit" value="Save">
</form>
</body></html>
