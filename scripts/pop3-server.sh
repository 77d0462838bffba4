#!/usr/bin/env bash
# Local POP3 server for runs and tests: Debian's dovecot-pop3d on 127.0.0.1:$POP3_PORT (10110),
# one user "gateway" (password "gateway") whose Maildir is $POP3_DIR/home/gateway/Maildir.
# Usage: scripts/pop3-server.sh [start|stop]. A mail is delivered by writing it into the Maildir's new/.
set -e
DIR=${POP3_DIR:-/tmp/selrania-pop3}
PORT=${POP3_PORT:-10110}

stop() {
  if [ -f "$DIR/run/master.pid" ]; then
    PID=$(cat "$DIR/run/master.pid")
    kill "$PID" 2>/dev/null || true
    while kill -0 "$PID" 2>/dev/null; do sleep 0.1; done
    rm -f "$DIR/run/master.pid"
  fi
}

if [ "$1" = stop ]; then stop; exit 0; fi

if ! command -v dovecot >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-pop3d >/dev/null
fi
stop
mkdir -p "$DIR/run" "$DIR/home/gateway/Maildir/new" "$DIR/home/gateway/Maildir/cur" "$DIR/home/gateway/Maildir/tmp"
chown -R nobody:nogroup "$DIR/home"
echo 'gateway:{PLAIN}gateway::::::' > "$DIR/passwd"
cat > "$DIR/dovecot.conf" <<CONF
base_dir = $DIR/run
log_path = $DIR/dovecot.log
protocols = pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
mail_location = maildir:~/Maildir
pop3_uidl_format = %08Xu%08Xv
service pop3-login {
  inet_listener pop3 {
    port = $PORT
  }
  inet_listener pop3s {
    port = 0
  }
}
passdb {
  driver = passwd-file
  args = $DIR/passwd
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$DIR/home/%u
}
CONF
dovecot -c "$DIR/dovecot.conf"
for i in $(seq 50); do
  (echo > /dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break
  sleep 0.1
done
echo "POP3 server on 127.0.0.1:$PORT, user gateway/gateway, Maildir: $DIR/home/gateway/Maildir"
