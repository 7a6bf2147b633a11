# The stand-in programs' answer, made from the prompt on stdin as stubs/Server/AiServer.cs makes its replies: the gist of
# the last paragraph asked (the latest "### NAME (person)" entry of a discussion prompt, else the whole prompt) and its
# three longest words (ASCII letters only here), then the folder it was run in.
# Variables: who ("Claude Code · claude-…"), dir (the working folder); out = "text" (the answer alone) or "stream"
# (Claude Code's stream-json events, with each word as a piece when partial=1).
{ line[NR] = $0; if ($0 ~ /^### .* \(person\)[ \t\r]*$/) person = NR }
END {
    # A prompt in the app's discussion format is answered on the latest person's message alone.
    from = person ? person + 1 : 1
    for (to = from; person && to <= NR && line[to] !~ /^### /; to++) ;
    if (!person) to = NR + 1
    for (k = from; k < to; k++) {
        if (line[k] ~ /^[ \t\r]*$/) { if (cur != "") last = cur; cur = "" } else cur = cur " " line[k]
        rest = tolower(line[k])
        while (match(rest, /[a-z][a-z0-9'-]*/)) {
            w = substr(rest, RSTART, RLENGTH); rest = substr(rest, RSTART + RLENGTH)
            if (length(w) >= 5 && !(w in seen)) { seen[w] = 1; words[++n] = w }
        }
    }
    if (cur != "") last = cur
    gsub(/[ \t\r]+/, " ", last); sub(/^ /, "", last); sub(/ $/, "", last)
    if (length(last) > 120) { last = substr(last, 1, 119); sub(/ [^ ]*$/, "", last); last = last "…" }
    for (k = 1; k <= 3; k++) {
        best = 0
        for (i = 1; i <= n; i++) if (!(i in used) && length(words[i]) > length(words[best])) best = i
        if (best) { used[best] = 1; top = top (k > 1 ? ", " : "") words[best] }
    }
    name = dir; sub(/.*\//, "", name)
    reply = "[" who "] On “" last "”: " (top != "" ? "what matters most here is " top "." : "there is not much to go on yet.") \
        " (Working in " name ".)"
    if (out == "text") { print reply; exit }
    model = who; sub(/.* /, "", model)
    m = "\"model\":\"" model "\",\"session_id\":\"stand-in\""
    print "{\"type\":\"system\",\"subtype\":\"init\"," m ",\"cwd\":\"" esc(dir) "\"}"
    if (partial) {
        print "{\"type\":\"stream_event\",\"event\":{\"type\":\"message_start\",\"message\":{\"model\":\"" model "\",\"content\":[]}}}"
        rest = reply
        while (match(rest, /[^ ]+ */)) {
            print "{\"type\":\"stream_event\",\"event\":{\"type\":\"content_block_delta\",\"index\":0,\"delta\":{\"type\":\"text_delta\",\"text\":\"" \
                esc(substr(rest, RSTART, RLENGTH)) "\"}}}"
            rest = substr(rest, RSTART + RLENGTH)
        }
        print "{\"type\":\"stream_event\",\"event\":{\"type\":\"message_stop\"}}"
    }
    print "{\"type\":\"assistant\",\"message\":{\"model\":\"" model "\",\"role\":\"assistant\",\"content\":[{\"type\":\"text\",\"text\":\"" esc(reply) "\"}]}," m "}"
    print "{\"type\":\"result\",\"subtype\":\"success\",\"is_error\":false,\"result\":\"" esc(reply) "\"," m "}"
}
function esc(s,    r, c, i) {
    r = ""
    for (i = 1; i <= length(s); i++) { c = substr(s, i, 1); r = r (c == "\\" || c == "\"" ? "\\" : "") c }
    return r
}
