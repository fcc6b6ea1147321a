<html><head><title><%= Title %></title></head><body>
<h1><%= Title %></h1>
<p><a href="/admin">Start</a></p>
<form method="post" action="/admin/logsettings">
Log file <input name="fileAppenderFilename" value="<%= fileAppenderFilename %>"><br>
Rolling log file <input name="rollingFileAppenderFilename" value="<%= rollingFileAppenderFilename %>">
max size <input name="rollingFileAppenderMaxFileSize" value="<%= rollingFileAppenderMaxFileSize %>">
backups <input name="rollingFileAppenderMaxRollBackups" value="<%= rollingFileAppenderMaxRollBackups %>">
threshold <input name="rollingFileAppenderThreshold" value="<%= rollingFileAppenderThreshold %>"><br>
Event log threshold <input name="eventLogAppenderThreshold" value="<%= eventLogAppenderThreshold %>"><br>
<input type="checkbox" name="httpLog" value="on"<%= httpConfig.Logging ? " checked" : "" %>> HTTP request log<br>
<input type="submit" value="Save">
</form>
</body></html>
