/*
 * Holds a fixed table of localized floor-start, forced-advance and boss-guide messages, keyed
 * first by message key and then by language code, and answers lookups against it. The table is
 * built once when the class is first used, and no code here changes it afterwards. Has reports
 * whether a message key exists at all. TryGet resolves a key to the text for the current game
 * language and falls back to the English text when that language has no entry. Callers get raw
 * templates, so any {0}/{1} placeholders must still be filled in by the caller.
 */
using System.Collections.Generic;

namespace Rift.Util
{
    /// <summary>
    /// Floor start guidance in nine languages.
    /// </summary>
    internal static class RiftStartTexts
    {
        /// <summary>
        /// Outer keys are message ids and inner keys are language codes. Every entry here carries
        /// the same nine codes: ko, en, ru, de, pt_BR, zh-cn, ja, vi and cz. Both levels use the
        /// default string comparer, so matching is exact and case-sensitive: "zh-CN" or "pt-BR"
        /// would not match and would fall back to English. Some values are format templates. In
        /// rift_start_wait_hint, {0} takes the floor number. In rift_force_warn, {0} takes the
        /// remaining monster count and {1} the seconds left for the second press. The guide entry
        /// is one multi-line string split by \n.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table =
            new Dictionary<string, Dictionary<string, string>>
            {
                ["rift_start_wait_hint"] = new Dictionary<string, string>
                {
                    ["ko"] = "{0}층 준비 완료 - 중앙 비석에서 Shift+F로 시작",
                    ["en"] = "Floor {0} ready - press Shift+F at the center stone to start",
                    ["ru"] = "Этаж {0} готов - нажмите Shift+F у центрального камня",
                    ["de"] = "Etage {0} bereit - Shift+F am Mittelstein drücken",
                    ["pt_BR"] = "Andar {0} pronto - pressione Shift+F na pedra central",
                    ["zh-cn"] = "第{0}层已就绪 - 在中央石碑按 Shift+F 开始",
                    ["ja"] = "{0}階の準備完了 - 中央の碑で Shift+F を押して開始",
                    ["vi"] = "Tầng {0} đã sẵn sàng - nhấn Shift+F tại bia trung tâm để bắt đầu",
                    ["cz"] = "Patro {0} připraveno - stiskni Shift+F u středního kamene"
                },
                ["rift_start_monsters_left"] = new Dictionary<string, string>
                {
                    ["ko"] = "몬스터를 모두 처치해야 다음 웨이브를 바로 시작할 수 있습니다.",
                    ["en"] = "Defeat all monsters to start the next wave right away.",
                    ["ru"] = "Победите всех монстров, чтобы сразу начать следующую волну.",
                    ["de"] = "Besiege alle Monster, um die nächste Welle sofort zu starten.",
                    ["pt_BR"] = "Derrote todos os monstros para iniciar a próxima onda imediatamente.",
                    ["zh-cn"] = "击败所有怪物后才能立即开始下一波。",
                    ["ja"] = "モンスターをすべて倒すと、すぐに次のウェーブを始められます。",
                    ["vi"] = "Hạ gục toàn bộ quái vật để bắt đầu ngay đợt tiếp theo.",
                    ["cz"] = "Poraz všechny příšery, abys mohl hned spustit další vlnu."
                },
                ["rift_force_warn"] = new Dictionary<string, string>
                {
                    ["ko"] = "남은 몬스터 {0}마리가 있습니다. {1}초 안에 Shift+F를 한 번 더 누르면 강제로 다음으로 넘어갑니다.",
                    ["en"] = "{0} monster(s) remain. Press Shift+F again within {1}s to force the next step.",
                    ["ru"] = "Осталось монстров: {0}. Нажмите Shift+F еще раз в течение {1} с, чтобы принудительно продолжить.",
                    ["de"] = "Noch {0} Monster übrig. Drücke innerhalb von {1} s erneut Shift+F, um das Nächste zu erzwingen.",
                    ["pt_BR"] = "Restam {0} monstro(s). Pressione Shift+F de novo em {1}s para forçar o próximo passo.",
                    ["zh-cn"] = "还剩 {0} 只怪物。{1}秒内再按一次 Shift+F 可强制进入下一步。",
                    ["ja"] = "モンスターが{0}体残っています。{1}秒以内にもう一度 Shift+F を押すと強制的に次へ進みます。",
                    ["vi"] = "Còn {0} quái vật. Nhấn Shift+F lần nữa trong {1} giây để buộc sang bước tiếp theo.",
                    ["cz"] = "Zbývá {0} příšer. Stiskni Shift+F znovu do {1} s a vynutíš další krok."
                },
                ["rift_force_done"] = new Dictionary<string, string>
                {
                    ["ko"] = "강제로 다음 단계를 시작합니다(남은 몬스터 정리)",
                    ["en"] = "Forcing the next stage (remaining monsters cleared)",
                    ["ru"] = "Принудительный переход к следующему этапу (оставшиеся монстры убраны)",
                    ["de"] = "Nächste Stufe wird erzwungen (verbleibende Monster entfernt)",
                    ["pt_BR"] = "Forçando a próxima etapa (monstros restantes removidos)",
                    ["zh-cn"] = "强制开始下一阶段(已清除剩余怪物)",
                    ["ja"] = "強制的に次の段階を開始します(残りのモンスターを除去)",
                    ["vi"] = "Buộc bắt đầu giai đoạn tiếp theo (đã dọn quái còn lại)",
                    ["cz"] = "Vynucuji další fázi (zbylé příšery odstraněny)"
                },
                ["rift_force_waves_left"] = new Dictionary<string, string>
                {
                    ["ko"] = "아직 웨이브가 남아 있어 강제로 넘길 수 없습니다.",
                    ["en"] = "Waves are still pending, so the next step cannot be forced.",
                    ["ru"] = "Остались невызванные волны, поэтому принудительный переход невозможен.",
                    ["de"] = "Es stehen noch Wellen aus, daher kann nicht erzwungen werden.",
                    ["pt_BR"] = "Ainda há ondas pendentes, então não é possível forçar o avanço.",
                    ["zh-cn"] = "仍有未出现的波次,无法强制进入下一步。",
                    ["ja"] = "まだウェーブが残っているため、強制的に進めることはできません。",
                    ["vi"] = "Vẫn còn đợt chưa xuất hiện nên không thể buộc tiếp tục.",
                    ["cz"] = "Ještě zbývají vlny, takže další krok nelze vynutit."
                },
                ["rift_force_boss"] = new Dictionary<string, string>
                {
                    ["ko"] = "보스 층에서는 강제로 넘길 수 없습니다. 보스를 처치하세요.",
                    ["en"] = "The next step cannot be forced on a boss floor. Defeat the boss.",
                    ["ru"] = "На этаже с боссом принудительный переход невозможен. Победите босса.",
                    ["de"] = "Auf einer Boss-Etage kann nicht erzwungen werden. Besiege den Boss.",
                    ["pt_BR"] = "Não é possível forçar o avanço em um andar de chefe. Derrote o chefe.",
                    ["zh-cn"] = "首领层无法强制进入下一步,请击败首领。",
                    ["ja"] = "ボス階では強制的に進めることはできません。ボスを倒してください。",
                    ["vi"] = "Không thể buộc tiếp tục ở tầng trùm. Hãy hạ gục trùm.",
                    ["cz"] = "Na patře s bossem nelze další krok vynutit. Poraz bosse."
                },
                ["rift_start_hover"] = new Dictionary<string, string>
                {
                    ["ko"] = "층/웨이브 시작",
                    ["en"] = "Start floor / wave",
                    ["ru"] = "Начать этаж / волну",
                    ["de"] = "Etage / Welle starten",
                    ["pt_BR"] = "Iniciar andar / onda",
                    ["zh-cn"] = "开始楼层/波次",
                    ["ja"] = "階/ウェーブ開始",
                    ["vi"] = "Bắt đầu tầng / đợt",
                    ["cz"] = "Spustit patro / vlnu"
                },
                ["rift_guide_mistlands"] = new Dictionary<string, string>
                {
                    ["ko"] = "[안개 여왕 공략]\n- 1페이즈(80%) 위습 안개: 안개가 가장 짙어질 때 황금 불빛(안전 원) 밖에 있으면 최대 체력 15% 피해를 받습니다. 불빛 안으로 들어가세요.\n- 기어오는 포자구름: 플레이어를 끝까지 쫓으며 닿으면 지속 피해와 감속을 줍니다. 구름을 위습 불빛에 닿게 끌고 가면 그 자리에 갇히고(작아지고) 불빛은 사라집니다. 해골 표식이 생길 때마다 구름이 커집니다.\n- 독안개(40초): 바닥 전체가 독안개로 덮입니다. 3개의 치유 불빛 안에 있으면 면역이고 회복하며, 불빛에 닿으면 벗어나도 15초간 면역입니다.\n- 휴식 시간(30초)에는 스킬이 없으니 여왕을 집중 공격하세요. 두 번째 사이클부터 추적자 2마리가 소환됩니다.\n- 2페이즈(60%) 안개 속 매복: 가장자리의 붉은 눈 환영 7개 중 진짜는 1개입니다. 4m 안으로 다가가면 발견하고(가짜는 연기로 사라질 뿐), 찾는 동안 3초마다 독구름이 늘어납니다. 90초가 지나면 정체를 드러냅니다.\n- 알주머니 부화: 알 4개가 나타나 12초 카운트를 합니다. 시간 안에 모두 부수세요. 남은 알은 부화해 추적자 괴물이 됩니다.\n- 3페이즈(40%) 회전판: 8등분 마법진이 솟아 반시계 180도 -> 시계 180도로 돕니다. 보라 독안개 구역에 서면 지속 피해를 받으니 안전 구역을 따라 움직이세요.\n- 링 파동: 바닥 링은 점프로, 머리 높이 링은 앉기/구르기로 피하세요(위아래가 번갈아 나옵니다). 맞으면 밀려납니다.\n- 3페이즈 독안개: 치유 불빛에 닿으면 즉시 최대 체력 10%가 회복되고 지속 치유도 붙습니다.\n- 여왕의 절규: 꺼진 불빛 3개가 나타납니다. 30초 안에 모두 밟아 켜면 여왕이 12초간 무방비가 되고, 실패하면 전원이 최대 체력 25% 피해를 받습니다. 안쪽으로 수축하는 바닥 파동은 점프로 피하세요(맞으면 여왕 쪽으로 끌려갑니다).\n- 보스에게 가까이 붙어 있을수록 스킬 피해가 줄어듭니다.",
                    ["en"] = "[Seeker Queen Guide]\n- Phase 1 (80%) wisp veil: at the fog's peak, anyone outside a golden light (safe circle) takes 15% of max health. Step into a light.\n- Creeping spore clouds: they chase you to the end and slow and damage you over time. Lead a cloud into a wisp light and it is trapped in place (and shrinks) while the light vanishes. Each skull marker makes the clouds grow.\n- Toxic mist (40 s): the whole floor is covered in poison. Inside one of the 3 healing lights you are immune and healed, and touching a light keeps you immune for 15 s.\n- The 30 s rest has no skills, so focus the Queen. From the second cycle on, 2 Seekers are summoned.\n- Phase 2 (60%) ambush in the mist: of 7 red-eyed phantoms at the edge only 1 is real. Get within 4 m to find it (a fake just disperses into smoke); poison clouds are added every 3 s while you search, and after 90 s it reveals itself.\n- Brood sacs: 4 eggs appear with a 12 s countdown. Smash them all in time; any left hatch into Seeker brutes.\n- Phase 3 (40%) rotating disc: an 8-sector circle rises and turns 180 degrees counter-clockwise, then 180 degrees clockwise. Standing in a purple poison sector deals damage over time, so follow the safe sectors.\n- Ring waves: jump over the floor ring, crouch or roll under the head-height ring (they alternate up and down). Getting hit knocks you back.\n- Phase 3 toxic mist: touching a healing light instantly restores 10% of max health and adds healing over time.\n- Queen's Scream: three unlit lights appear. Step on all of them within 30 s and the Queen is defenseless for 12 s; fail and everyone takes 25% of max health. Jump over the inward-shrinking floor waves (getting hit pulls you toward the Queen).\n- Skill damage is lower the closer you stay to the boss.",
                    ["ru"] = "[Тактика: Королева искателей]\n- Фаза 1 (80%) пелена огоньков: в пик тумана тот, кто вне золотого света (безопасного круга), получает 15% максимального здоровья. Встаньте в свет.\n- Ползущие споровые облака: преследуют до конца, замедляют и наносят урон со временем. Заведите облако в свет огонька — оно застрянет на месте (и уменьшится), а свет исчезнет. Каждая метка с черепом увеличивает облака.\n- Ядовитый туман (40 с): весь пол покрыт ядом. В одном из 3 целебных светов вы невосприимчивы и лечитесь; касание света даёт иммунитет на 15 с.\n- В 30-секундную паузу умений нет — атакуйте Королеву. Со второго цикла вызываются 2 искателя.\n- Фаза 2 (60%) засада в тумане: из 7 призраков с красными глазами по краям настоящий лишь один. Подойдите на 4 м, чтобы найти его (ложный просто рассеется дымом); пока вы ищете, каждые 3 с добавляются ядовитые облака, а через 90 с он выдаёт себя.\n- Выводковые мешки: появляются 4 яйца с отсчётом 12 с. Разбейте все вовремя; оставшиеся вылупятся в искателей-громил.\n- Фаза 3 (40%) вращающийся диск: круг из 8 секторов поднимается и поворачивается на 180 градусов против часовой стрелки, затем на 180 по часовой. Стоя в фиолетовом ядовитом секторе, вы получаете урон со временем, так что следуйте за безопасными секторами.\n- Кольцевые волны: через кольцо по земле прыгайте, под кольцом на уровне головы приседайте или перекатывайтесь (они чередуются). Попадание отбрасывает.\n- Ядовитый туман 3 фазы: касание целебного света мгновенно восстанавливает 10% максимального здоровья и даёт лечение со временем.\n- Крик Королевы: появляются три погасших света. Наступите на все за 30 с — Королева станет беззащитной на 12 с; иначе все получат 25% максимального здоровья. Перепрыгивайте сужающиеся к центру волны по земле (попадание притягивает к Королеве).\n- Чем ближе вы к боссу, тем меньше урон от умений.",
                    ["de"] = "[Sucherkönigin-Taktik]\n- Phase 1 (80%) Irrlichtschleier: Auf dem Höhepunkt des Nebels erleidet jeder außerhalb eines goldenen Lichts (sicherer Kreis) 15% der maximalen Gesundheit. Tritt in ein Licht.\n- Kriechende Sporenwolken: Sie verfolgen dich bis zum Ende und verlangsamen und schädigen dich über Zeit. Führe eine Wolke in ein Irrlicht – sie wird an Ort und Stelle gefangen (und schrumpft), das Licht verschwindet. Jede Totenkopfmarkierung lässt die Wolken wachsen.\n- Giftnebel (40 s): Der ganze Boden ist vergiftet. In einem der 3 Heillichter bist du immun und wirst geheilt; ein Licht zu berühren hält dich 15 s immun.\n- In der 30-s-Pause gibt es keine Fähigkeiten – greife die Königin an. Ab dem zweiten Zyklus werden 2 Sucher beschworen.\n- Phase 2 (60%) Hinterhalt im Nebel: Von 7 rotäugigen Trugbildern am Rand ist nur 1 echt. Komm auf 4 m heran, um es zu finden (ein falsches löst sich nur in Rauch auf); beim Suchen kommen alle 3 s Giftwolken dazu, nach 90 s gibt es sich zu erkennen.\n- Brutsäcke: 4 Eier erscheinen mit 12-s-Countdown. Zerschlage alle rechtzeitig; übrige schlüpfen zu Sucher-Brutes.\n- Phase 3 (40%) Drehscheibe: Ein Kreis mit 8 Sektoren steigt auf und dreht sich um 180 Grad gegen den Uhrzeigersinn, dann um 180 Grad im Uhrzeigersinn. Im violetten Giftsektor erleidest du Schaden über Zeit – folge den sicheren Sektoren.\n- Ringwellen: Über den Bodenring springen, unter dem Ring auf Kopfhöhe ducken oder rollen (sie wechseln sich ab). Ein Treffer wirft dich zurück.\n- Giftnebel Phase 3: Ein Heillicht zu berühren stellt sofort 10% der maximalen Gesundheit wieder her und heilt zusätzlich über Zeit.\n- Schrei der Königin: Drei unbeleuchtete Lichter erscheinen. Tritt innerhalb von 30 s auf alle – die Königin ist 12 s wehrlos; scheiterst du, erleiden alle 25% der maximalen Gesundheit. Springe über die nach innen schrumpfenden Bodenwellen (ein Treffer zieht dich zur Königin).\n- Je näher du am Boss bleibst, desto weniger Fähigkeitsschaden.",
                    ["pt_BR"] = "[Guia: Rainha Seeker]\n- Fase 1 (80%) véu de fogos-fátuos: no auge da névoa, quem estiver fora de uma luz dourada (círculo seguro) sofre 15% da vida máxima. Entre em uma luz.\n- Nuvens de esporos rastejantes: perseguem você até o fim e causam dano e lentidão contínuos. Leve uma nuvem até uma luz e ela fica presa no lugar (e encolhe) enquanto a luz some. Cada marca de caveira faz as nuvens crescerem.\n- Névoa tóxica (40 s): todo o chão fica coberto de veneno. Dentro de uma das 3 luzes de cura você fica imune e se cura; tocar uma luz mantém a imunidade por 15 s.\n- No descanso de 30 s não há habilidades; ataque a Rainha. A partir do segundo ciclo, 2 Seekers são invocados.\n- Fase 2 (60%) emboscada na névoa: entre 7 fantasmas de olhos vermelhos na borda, só 1 é real. Chegue a 4 m para achá-lo (um falso só se desfaz em fumaça); nuvens de veneno surgem a cada 3 s enquanto você procura, e após 90 s ele se revela.\n- Sacos de ninhada: 4 ovos surgem com contagem de 12 s. Quebre todos a tempo; os restantes chocam em Seeker brutos.\n- Fase 3 (40%) disco giratório: um círculo de 8 setores sobe e gira 180 graus no sentido anti-horário, depois 180 graus no horário. Ficar em um setor roxo de veneno causa dano contínuo; siga os setores seguros.\n- Ondas em anel: pule o anel do chão e agache ou role sob o anel na altura da cabeça (alternam entre alto e baixo). Ser atingido empurra você.\n- Névoa tóxica da fase 3: tocar uma luz de cura restaura na hora 10% da vida máxima e adiciona cura contínua.\n- Grito da Rainha: três luzes apagadas surgem. Pise em todas em 30 s e a Rainha fica indefesa por 12 s; se falhar, todos sofrem 25% da vida máxima. Pule as ondas do chão que encolhem para dentro (ser atingido puxa você até a Rainha).\n- Quanto mais perto do chefe, menor o dano das habilidades.",
                    ["zh-cn"] = "[探索者女王攻略]\n- 第1阶段(80%) 鬼火迷雾:雾气最浓时,不在金色光圈(安全圈)内的人会受到最大生命值15%的伤害。请进入光圈。\n- 爬行孢子云:会一直追着你,持续造成伤害并减速。把孢子云引到鬼火光圈上,它会被困在原地(并缩小),光圈随之消失。每出现一个骷髅标记,孢子云就会变大。\n- 毒雾(40秒):整个地面被毒雾覆盖。站在3个治疗光圈之一内可免疫并回复,接触光圈后即使离开也有15秒免疫。\n- 30秒的休息时间没有技能,请集中攻击女王。从第二个循环开始会召唤2只探索者。\n- 第2阶段(60%) 迷雾伏击:边缘的7个红眼幻影中只有1个是真的。靠近到4米内即可发现(假的只会化作烟雾消散);寻找期间每3秒增加一朵毒云,90秒后它会自己现身。\n- 虫巢囊:出现4颗蛋并开始12秒倒计时。请在时限内全部打碎,剩下的会孵化出探索者蛮兵。\n- 第3阶段(40%) 旋转圆盘:8等分的魔法阵升起,先逆时针旋转180度,再顺时针旋转180度。站在紫色毒雾扇区会持续受伤,请跟随安全扇区移动。\n- 环形冲击波:地面环用跳跃躲避,头部高度的环用蹲下或翻滚躲避(上下交替出现)。被击中会被击退。\n- 第3阶段毒雾:接触治疗光圈会立刻回复最大生命值的10%,并附带持续治疗。\n- 女王的尖啸:出现三个熄灭的光圈。30秒内全部踩亮,女王会无防备12秒;失败则所有人受到最大生命值25%的伤害。向内收缩的地面冲击波请跳跃躲避(被击中会被拉向女王)。\n- 离首领越近,技能伤害越低。",
                    ["ja"] = "[シーカークイーン攻略]\n- フェーズ1(80%) ウィスプの霧:霧が最も濃くなる瞬間、金色の光(安全円)の外にいると最大体力の15%のダメージを受けます。光の中へ入ってください。\n- 這い寄る胞子雲:最後まで追ってきて、継続ダメージと減速を与えます。雲をウィスプの光に触れさせると、その場に閉じ込められ(小さくなり)光は消えます。ドクロの印が出るたびに雲が大きくなります。\n- 毒霧(40秒):床全体が毒霧に覆われます。3つの治癒の光の中にいると無効で回復し、光に触れると離れても15秒間は無効です。\n- 30秒の休息中はスキルがないので、クイーンを集中攻撃してください。2周目からシーカーが2体召喚されます。\n- フェーズ2(60%) 霧の中の待ち伏せ:端にいる赤い目の幻影7体のうち本物は1体だけです。4m以内に近づくと見つかります(偽物は煙になって消えるだけ)。探している間は3秒ごとに毒雲が増え、90秒で正体を現します。\n- 卵嚢の孵化:卵が4つ現れ、12秒のカウントが始まります。時間内にすべて壊してください。残った卵はシーカーの猛者に孵化します。\n- フェーズ3(40%) 回転盤:8分割の魔法陣がせり上がり、反時計回りに180度、続いて時計回りに180度回ります。紫の毒霧の区画に立つと継続ダメージを受けるので、安全な区画についていってください。\n- リング波動:床のリングはジャンプ、頭の高さのリングはしゃがむかローリングで回避(上下が交互に来ます)。当たると吹き飛ばされます。\n- フェーズ3の毒霧:治癒の光に触れると最大体力の10%を即座に回復し、継続回復も付きます。\n- クイーンの絶叫:消えた光が3つ現れます。30秒以内にすべて踏んで点灯させるとクイーンが12秒間無防備になり、失敗すると全員が最大体力の25%のダメージを受けます。内側へ縮む床の波動はジャンプで回避してください(当たるとクイーンの方へ引き寄せられます)。\n- ボスに近いほどスキルのダメージが減ります。",
                    ["vi"] = "[Hướng dẫn Nữ Hoàng Seeker]\n- Giai đoạn 1 (80%) màn sương ma trơi: lúc sương dày nhất, ai đứng ngoài ánh sáng vàng (vòng an toàn) sẽ mất 15% máu tối đa. Hãy vào trong ánh sáng.\n- Đám mây bào tử bò tới: đuổi theo đến cùng, gây sát thương liên tục và làm chậm. Dẫn đám mây vào ánh sáng ma trơi thì nó bị giam tại chỗ (và nhỏ lại) còn ánh sáng biến mất. Mỗi dấu đầu lâu làm các đám mây lớn lên.\n- Sương độc (40 giây): toàn bộ mặt đất bị phủ độc. Đứng trong 1 trong 3 ánh sáng chữa lành sẽ miễn nhiễm và hồi máu; chạm vào ánh sáng thì rời đi vẫn miễn nhiễm 15 giây.\n- 30 giây nghỉ không có kỹ năng, hãy tập trung đánh Nữ Hoàng. Từ chu kỳ thứ hai sẽ triệu hồi 2 Seeker.\n- Giai đoạn 2 (60%) phục kích trong sương: trong 7 ảo ảnh mắt đỏ ở rìa chỉ có 1 cái thật. Đến gần trong 4 m để tìm thấy (cái giả chỉ tan thành khói); trong lúc tìm, cứ 3 giây lại thêm mây độc, sau 90 giây nó tự lộ diện.\n- Túi trứng: 4 quả trứng xuất hiện với đếm ngược 12 giây. Hãy đập hết kịp giờ; trứng còn lại sẽ nở thành Seeker hung tợn.\n- Giai đoạn 3 (40%) đĩa xoay: vòng phép 8 cung trồi lên và xoay 180 độ ngược chiều kim đồng hồ, rồi 180 độ theo chiều kim đồng hồ. Đứng trong cung độc màu tím sẽ chịu sát thương liên tục, hãy đi theo các cung an toàn.\n- Sóng vòng: nhảy qua vòng sát đất, ngồi hoặc lăn dưới vòng ngang đầu (luân phiên trên dưới). Bị trúng sẽ bị đẩy lùi.\n- Sương độc giai đoạn 3: chạm ánh sáng chữa lành sẽ hồi ngay 10% máu tối đa và hồi thêm theo thời gian.\n- Tiếng thét của Nữ Hoàng: xuất hiện ba ánh sáng đã tắt. Giẫm sáng hết trong 30 giây thì Nữ Hoàng bất lực 12 giây; thất bại thì mọi người mất 25% máu tối đa. Hãy nhảy qua các sóng sát đất co vào trong (bị trúng sẽ bị kéo về phía Nữ Hoàng).\n- Càng đứng gần trùm, sát thương kỹ năng càng giảm.",
                    ["cz"] = "[Taktika: Královna hledačů]\n- Fáze 1 (80 %) závoj bludiček: ve chvíli nejhustší mlhy dostane každý mimo zlaté světlo (bezpečný kruh) 15 % maximálního zdraví. Vstup do světla.\n- Plíživé sporové mraky: pronásledují tě do konce a zpomalují a poškozují tě v čase. Zaveď mrak do světla bludičky, uvězní se na místě (a zmenší se) a světlo zmizí. Každá lebka mraky zvětší.\n- Jedovatá mlha (40 s): celá podlaha je pokryta jedem. Uvnitř jednoho ze 3 léčivých světel jsi imunní a léčíš se; dotek světla ti dá imunitu na 15 s.\n- Během 30s pauzy nejsou žádné schopnosti, útočte na Královnu. Od druhého cyklu se přivolají 2 hledači.\n- Fáze 2 (60 %) záloha v mlze: ze 7 přízraků s rudýma očima na kraji je pravý jen 1. Přibliž se na 4 m, abys ho našel (falešný se jen rozplyne v kouř); při hledání přibývá každé 3 s jedovatý mrak a po 90 s se sám odhalí.\n- Plodová vaku: objeví se 4 vejce s odpočtem 12 s. Rozbij je všechna včas; zbylá se vylíhnou na hledače-surovce.\n- Fáze 3 (40 %) otáčivý disk: kruh o 8 výsecích vyroste a otočí se o 180 stupňů proti směru hodinových ručiček, pak o 180 stupňů po směru. Ve fialovém jedovatém výseku dostáváš poškození v čase, sleduj bezpečné výseky.\n- Prstencové vlny: přes prstenec při zemi skoč, pod prstencem ve výšce hlavy se skrč nebo odkul (střídají se nahoře a dole). Zásah tě odhodí.\n- Jedovatá mlha ve fázi 3: dotek léčivého světla okamžitě obnoví 10 % maximálního zdraví a přidá léčení v čase.\n- Výkřik Královny: objeví se tři zhaslá světla. Rozsviť je všechna do 30 s a Královna bude 12 s bezbranná; při neúspěchu dostanou všichni 25 % maximálního zdraví. Přeskakuj k středu se zužující vlny při zemi (zásah tě přitáhne ke Královně).\n- Čím blíže jsi u bosse, tím menší poškození schopností."
                }
            };

        /// <summary>
        /// Answers only whether a message id is present, without looking at any language. A caller
        /// can use it to tell this table's keys apart from keys handled elsewhere before calling
        /// TryGet.
        /// </summary>
        internal static bool Has(string key)
        {
            // This is a plain key check on the outer dictionary, so a key with an entry for any
            // language counts. A null key would make Dictionary.ContainsKey throw
            // ArgumentNullException rather than return false.
            return Table.ContainsKey(key);
        }

        /// <summary>
        /// Resolves a message id to display text in two steps. First it finds the per-language map
        /// for the key. Then it picks the entry for GameLanguage.CurrentCode, or the English entry
        /// when that code is absent. It returns false only when the key itself is unknown. Because
        /// of the fallback, a known key always yields true, whatever the current language is.
        /// Example: with CurrentCode "ja", "rift_start_hover" gives the Japanese text. With a code
        /// such as "fr" that no entry lists, it gives "Start floor / wave".
        /// </summary>
        internal static bool TryGet(string key, out string text)
        {
            // The out parameter must be assigned on every path. Setting it to null first means the
            // unknown-key branch hands back null along with false, so callers should test the
            // return value before using the text.
            text = null;
            // An unknown message id ends the lookup here. No language fallback applies at this
            // level, because there is no per-language map to fall back within.
            if (!Table.TryGetValue(key, out Dictionary<string, string> byLang)) return false;
            // The current language code is used as the inner key. On a miss, the indexer on "en"
            // supplies the English text. Every entry in the table defines "en", so this fallback
            // finds a value for each key shown. A new entry added without an "en" value would make
            // the indexer throw KeyNotFoundException whenever the current language is also
            // missing. A null language code would make TryGetValue throw ArgumentNullException
            // instead of falling back.
            text = byLang.TryGetValue(GameLanguage.CurrentCode, out string localized) ? localized : byLang["en"];
            // Reaching this point means the key existed and text now holds either the localized or
            // the English string. That is why true is returned even when the fallback was used.
            return true;
        }
    }
}
